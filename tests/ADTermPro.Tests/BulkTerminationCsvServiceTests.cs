/*
 * Tests parsing, directory resolution, grouping and result export for bulk termination CSVs. Parse
 * turns text into numbered rows and marks a row not runnable by giving it a Reason. ResolveAsync
 * then looks up each UPN through an IReadOnlyDirectoryUserSearchService, and BuildRequests groups
 * the runnable rows into one request per profile. BuildResultsCsv writes the rows back out.
 * FakeUserSearch replaces the directory with a fixed list of known UPNs.
 */
using ADTermPro.Models;
using ADTermPro.Services;
using Xunit;

namespace ADTermPro.Tests;

public sealed class BulkTerminationCsvServiceTests
{
    /// <summary>
    /// The header names differ in case from the canonical ones. The rows are: alice with no
    /// profile, bob quoted, carol with a quoted profile that contains a comma, alice repeated in
    /// upper case, an empty UPN, and a blank line that Parse drops.
    /// </summary>
    private const string Csv =
        "userprincipalname,PROFILE\n" +
        "alice@corp.test,\n" +
        "\"bob@corp.test\",\"Delete Immediately\"\n" +
        "carol@corp.test,\"No, Such Profile\"\n" +
        "ALICE@corp.test,Delete Immediately\n" +
        ",Disable and Move\n" +
        "\n";

    [Fact]
    public void Parse_EmptyProfileCell_UsesSavedDefaultProfile()
    {
        var row = BulkTerminationCsvService.Parse(Csv)[0];

        Assert.Equal(TerminationProfileService.LoadDefaultProfileName(), row.ProfileName);
        Assert.Equal(string.Empty, row.Reason);
    }

    [Fact]
    public void Parse_QuotedProfile_IsResolved()
    {
        var row = BulkTerminationCsvService.Parse(Csv)[1];

        Assert.Equal("bob@corp.test", row.UserPrincipalName);
        Assert.Equal(TerminationMode.DeleteImmediately, row.Profile!.TerminationMode);
    }

    [Fact]
    public void Parse_UnknownProfile_IsNotRunnable()
    {
        var row = BulkTerminationCsvService.Parse(Csv)[2];

        Assert.Null(row.Profile);
        Assert.Equal("Unknown profile 'No, Such Profile'.", row.Reason);
    }

    [Fact]
    public void Parse_RepeatedUpn_IsNotRunnable()
    {
        // Rows are numbered from 1 and UPNs are compared without case, so ALICE on row 4 points
        // back to alice on row 1.
        Assert.Equal("Repeated UPN (first on row 1).", BulkTerminationCsvService.Parse(Csv)[3].Reason);
    }

    [Fact]
    public void Parse_EmptyUpn_IsNotRunnableAndBlankLinesAreSkipped()
    {
        var rows = BulkTerminationCsvService.Parse(Csv);

        Assert.Equal(5, rows.Count);
        Assert.Equal("Empty UPN.", rows[4].Reason);
    }

    [Fact]
    public void Parse_HeaderWithoutProfileColumn_Throws()
    {
        Assert.Throws<InvalidDataException>(() => BulkTerminationCsvService.Parse("UserPrincipalName\nalice@corp.test\n"));
    }

    [Fact]
    public async Task ResolveAsync_UnknownUser_IsNotRunnable()
    {
        var rows = BulkTerminationCsvService.Parse(Csv);

        // Only alice is known, so bob's row, valid after parsing, fails at lookup.
        await BulkTerminationCsvService.ResolveAsync(rows, new FakeUserSearch("alice@corp.test"));

        Assert.True(rows[0].IsRunnable);
        Assert.Equal("User not found.", rows[1].Reason);
    }

    [Fact]
    public async Task BuildRequests_GroupsRunnableRowsByProfile()
    {
        // c's profile differs from a's only in case, so c joins the same group. d's unknown
        // profile leaves it out of every request. Groups follow the order in which profiles first
        // appear.
        var rows = BulkTerminationCsvService.Parse(
            "UserPrincipalName,Profile\na@corp.test,Disable and Move\nb@corp.test,Delete Immediately\nc@corp.test,disable and move\nd@corp.test,Unknown\n");
        await BulkTerminationCsvService.ResolveAsync(rows, new FakeUserSearch("a@corp.test", "b@corp.test", "c@corp.test", "d@corp.test"));

        var requests = BulkTerminationCsvService.BuildRequests(rows);

        Assert.Equal(2, requests.Count);
        // Usernames come from the fake's SamAccountName, which is the UPN text before '@'.
        Assert.Equal(["a", "c"], requests[0].Targets.Select(target => target.Username));
        Assert.Equal(TerminationMode.DisableAndMove, requests[0].Mode);
        Assert.Equal("Delete Immediately", requests[1].SelectedProfileName);
        Assert.Equal(TerminationMode.DeleteImmediately, requests[1].Configuration.DefaultTerminationMode);
        // Each request takes its execution mode from the saved TerminationConfig.
        Assert.Equal(TerminationConfigService.Load().ExecutionMode, requests[1].ExecutionMode);
    }

    [Fact]
    public void BuildResultsCsv_WritesHeaderAndSanitizedRows()
    {
        var rows = BulkTerminationCsvService.Parse("UserPrincipalName,Profile\n=cmd@corp.test,Unknown\n");

        var lines = BulkTerminationCsvService.BuildResultsCsv(rows).Split(Environment.NewLine);

        Assert.Equal("Row,UserPrincipalName,Profile,User,Status,Outcome", lines[0]);
        // The UPN starting with '=' gets a leading apostrophe. The User and Outcome cells stay
        // empty, and the parse reason fills Status.
        Assert.Equal("1,'=cmd@corp.test,Unknown,,Unknown profile 'Unknown'.,", lines[1]);
    }

    /// <summary>
    /// Matches UPNs without regard to case and builds a result whose SamAccountName is the part
    /// before '@'. SearchUsersAsync always returns an empty list.
    /// </summary>
    private sealed class FakeUserSearch(params string[] knownUpns) : IReadOnlyDirectoryUserSearchService
    {
        public Task<DirectoryUserSearchResult?> FindUserByPrincipalNameAsync(string userPrincipalName, CancellationToken ct = default) =>
            Task.FromResult(knownUpns.Contains(userPrincipalName, StringComparer.OrdinalIgnoreCase)
                ? new DirectoryUserSearchResult
                {
                    DisplayName = userPrincipalName,
                    SamAccountName = userPrincipalName.Split('@')[0],
                    UserPrincipalName = userPrincipalName,
                    DistinguishedName = $"CN={userPrincipalName},DC=corp,DC=test"
                }
                : null);

        public Task<IReadOnlyList<DirectoryUserSearchResult>> SearchUsersAsync(string query, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<DirectoryUserSearchResult>>([]);
    }
}
