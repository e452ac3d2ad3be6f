/*
 * Turns a two-column CSV of user principal names and termination profile names into rows, then
 * carries those rows through the bulk run. Parse splits the text with ParseRecords, checks the
 * header, and gives each data row a profile and any reason it cannot run. ResolveAsync then looks
 * up the directory user for each clean row, and BuildRequests groups the runnable rows into one
 * request per profile. ApplyResult writes each target's outcome back onto the rows, and
 * BuildResultsCsv exports them. The rows are the shared state, and these later steps change them
 * in that order.
 */
using System.Text;
using ADTermPro.Models;

namespace ADTermPro.Services;

/// <summary>
/// One data row of the CSV with its lookup and execution state; Target, Reason, Outcome and
/// HasFailed are filled in after parsing.
/// </summary>
public sealed class BulkTerminationCsvRow
{
    /// <summary>
    /// Counts data rows only, starting at 1, so the header and skipped blank lines get no number.
    /// </summary>
    public int RowNumber { get; init; }
    public string UserPrincipalName { get; init; } = string.Empty;
    public string ProfileName { get; init; } = string.Empty;
    public TerminationProfile? Profile { get; init; }
    public TerminationTarget? Target { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public bool HasFailed { get; set; }

    /// <summary>
    /// A row runs only when its profile was found, its user was resolved and no reason was
    /// recorded; any non-empty Reason blocks it.
    /// </summary>
    public bool IsRunnable => Profile is not null && Target is not null && Reason.Length == 0;
    public string Status => IsRunnable ? "Runnable" : Reason;
    public string User => Target is null ? string.Empty : $"{Target.DisplayName} ({Target.Username})";
}

public static class BulkTerminationCsvService
{
    public const string UpnColumn = "UserPrincipalName";
    public const string ProfileColumn = "Profile";
    public const string ExpectedHeader = UpnColumn + "," + ProfileColumn;

    public static IReadOnlyList<BulkTerminationCsvRow> ReadFile(string path) => Parse(File.ReadAllText(path));

    public static IReadOnlyList<BulkTerminationCsvRow> Parse(string csvText)
    {
        // A leading byte order mark is removed so it does not become part of the first header
        // cell.
        var records = ParseRecords(csvText.TrimStart('\uFEFF'));
        if (records.Count == 0)
            throw new InvalidDataException($"The CSV file is empty. Expected header: {ExpectedHeader}.");

        // Header cells are trimmed and matched without regard to case, so the two columns may
        // appear in any order and among other columns.
        var header = records[0].Select(cell => cell.Trim()).ToList();
        var upnIndex = header.FindIndex(cell => string.Equals(cell, UpnColumn, StringComparison.OrdinalIgnoreCase));
        var profileIndex = header.FindIndex(cell => string.Equals(cell, ProfileColumn, StringComparison.OrdinalIgnoreCase));
        if (upnIndex < 0 || profileIndex < 0)
            throw new InvalidDataException($"The CSV header must name the columns {ExpectedHeader}.");

        var defaultProfileName = TerminationProfileService.LoadDefaultProfileName();
        var firstRowByUpn = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var profilesByCell = new Dictionary<string, TerminationProfile?>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<BulkTerminationCsvRow>();
        foreach (var record in records.Skip(1))
        {
            // Lines whose cells are all blank are skipped and get no row number.
            if (record.All(string.IsNullOrWhiteSpace))
                continue;

            // A record shorter than the header gives an empty value for the missing column rather
            // than an error.
            var upn = upnIndex < record.Count ? record[upnIndex].Trim() : string.Empty;
            var profileCell = profileIndex < record.Count ? record[profileIndex].Trim() : string.Empty;
            // Profile lookups are cached by cell text, and failed lookups are cached as null, so
            // each distinct profile name is looked up once; an empty cell means the default
            // profile.
            if (!profilesByCell.TryGetValue(profileCell, out var profile))
            {
                profilesByCell[profileCell] = profile =
                    TerminationProfileService.TryGetProfile(profileCell.Length == 0 ? defaultProfileName : profileCell, out var found) ? found : null;
            }

            var rowNumber = rows.Count + 1;
            // Only the first problem is kept, checked in this order: empty UPN, repeated UPN,
            // unknown profile. For example, if alice appears on rows 1 and 3, row 3 gets "Repeated
            // UPN (first on row 1)." and is listed but never run.
            var reason = upn.Length == 0 ? "Empty UPN."
                : firstRowByUpn.TryGetValue(upn, out var firstRow) ? $"Repeated UPN (first on row {firstRow})."
                : profile is null ? $"Unknown profile '{profileCell}'."
                : string.Empty;
            // TryAdd keeps the earliest row number for a UPN, so every later repeat points at the
            // first one.
            if (upn.Length > 0)
                firstRowByUpn.TryAdd(upn, rowNumber);

            rows.Add(new BulkTerminationCsvRow
            {
                RowNumber = rowNumber,
                UserPrincipalName = upn,
                ProfileName = profile?.ProfileName ?? profileCell,
                Profile = profile,
                Reason = reason
            });
        }

        return rows;
    }

    public static async Task ResolveAsync(IEnumerable<BulkTerminationCsvRow> rows, IReadOnlyDirectoryUserSearchService searchService, CancellationToken ct = default)
    {
        // Only rows with no reason and no target yet are looked up, so rows that were already
        // rejected or resolved are left as they are.
        foreach (var row in rows.Where(row => row.Reason.Length == 0 && row.Target is null))
        {
            try
            {
                var user = await searchService.FindUserByPrincipalNameAsync(row.UserPrincipalName, ct);
                // A missing user becomes a row reason, which makes the row not runnable.
                if (user is null)
                {
                    row.Reason = "User not found.";
                    continue;
                }

                row.Target = new TerminationTarget
                {
                    DisplayName = user.DisplayName,
                    Username = user.SamAccountName,
                    UserPrincipalName = user.UserPrincipalName,
                    DistinguishedName = user.DistinguishedName,
                    JobTitle = user.JobTitle
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any lookup error other than cancellation is recorded on that row and the loop
                // goes on; cancellation ends the whole pass.
                row.Reason = $"User lookup failed: {ex.Message}";
            }
        }
    }

    public static IReadOnlyList<TerminationRequest> BuildRequests(IEnumerable<BulkTerminationCsvRow> rows)
    {
        // One request per profile name, compared without case, so rows naming the same profile run
        // together; rows that are not runnable are left out.
        return rows
            .Where(row => row.IsRunnable)
            .GroupBy(row => row.Profile!.ProfileName, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // All rows in a group share the profile name, so the first row's profile supplies
                // the configuration for the whole group.
                var profile = group.First().Profile!;
                var config = CreateEffectiveTerminationConfig(profile);
                return new TerminationRequest
                {
                    ExecutionMode = config.ExecutionMode,
                    Mode = profile.TerminationMode,
                    Configuration = config,
                    SelectedProfileName = profile.DisplayLabel,
                    RequestedBy = Environment.UserName,
                    RequestedAtUtc = DateTimeOffset.UtcNow,
                    Targets = group.Select(row => row.Target!).ToList()
                };
            })
            .ToList();
    }

    public static void ApplyResult(IEnumerable<BulkTerminationCsvRow> rows, TerminationExecutionResult result)
    {
        foreach (var row in rows)
        {
            // Rows are matched to results by the target's distinguished name, compared without
            // case; rows with no target, or not in this result, are left untouched.
            var targetResult = result.TargetResults.FirstOrDefault(target => row.Target is not null &&
                string.Equals(target.Target.DistinguishedName, row.Target.DistinguishedName, StringComparison.OrdinalIgnoreCase));
            if (targetResult is null)
                continue;

            var failedStep = targetResult.StepResults.FirstOrDefault(step => !step.IsSuccess);
            var status = targetResult.Status switch
            {
                ExecutionResultStatus.Success => "Succeeded",
                ExecutionResultStatus.CompletedWithIssues => "Partial Failure",
                _ => "Failed"
            };
            // The first failed step, if there is one, is added to the status, for example "Partial
            // Failure: Group Handling - " followed by that step's summary.
            row.Outcome = failedStep is null ? status : $"{status}: {failedStep.StepName} - {failedStep.Summary}";
            // Only a full failure marks the row for retry; a partial failure does not.
            row.HasFailed = targetResult.Status == ExecutionResultStatus.Failed;
        }
    }

    public static string BuildResultsCsv(IEnumerable<BulkTerminationCsvRow> rows)
    {
        var builder = new StringBuilder();
        // Cells are joined through CsvValueSanitizer, and the header reuses the input's UPN and
        // profile column names.
        builder.AppendLine(CsvValueSanitizer.JoinRow("Row", UpnColumn, ProfileColumn, "User", "Status", "Outcome"));
        foreach (var row in rows)
            builder.AppendLine(CsvValueSanitizer.JoinRow(row.RowNumber.ToString(), row.UserPrincipalName, row.ProfileName, row.User, row.Status, row.Outcome));

        return builder.ToString();
    }

    /// <summary>The saved configuration with the default cleanup profile and, where given, the termination profile applied.</summary>
    public static TerminationConfig CreateEffectiveTerminationConfig(TerminationProfile? profile)
    {
        // The saved configuration is cloned so the mappers below work on a copy.
        var config = TerminationConfigService.Load().Clone();
        var defaultCleanupProfileName = CleanupProfileService.LoadDefaultProfileName();
        if (CleanupProfileService.TryGetProfile(defaultCleanupProfileName, out var cleanupProfile))
            config = CleanupProfileMapper.ApplyToConfig(config, cleanupProfile!);

        // The termination profile is applied after the default cleanup profile; with no profile,
        // the result is the saved configuration with only the cleanup profile applied.
        if (profile is not null)
            config = TerminationProfileMapper.ApplyToConfig(config, profile);

        return config;
    }

    /// <summary>
    /// Splits text into records of cells. Commas and line feeds end a cell only outside quotes, a
    /// doubled quote inside quotes gives one literal quote, and carriage returns outside quotes are
    /// dropped. For example, the line a,"b,""c""" gives two cells: a and b,"c".
    /// </summary>
    private static List<List<string>> ParseRecords(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var cell = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inQuotes)
            {
                if (c != '"')
                    cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"')
                    cell.Append(text[++i]);
                else
                    inQuotes = false;
            }
            else if (c == '"')
                inQuotes = true;
            else if (c == ',')
            {
                record.Add(cell.ToString());
                cell.Clear();
            }
            else if (c == '\n')
            {
                record.Add(cell.ToString());
                records.Add(record);
                record = [];
                cell.Clear();
            }
            else if (c != '\r')
                cell.Append(c);
        }

        // A final record is kept only if it has content, so a trailing line feed does not add an
        // empty record.
        if (cell.Length > 0 || record.Count > 0)
        {
            record.Add(cell.ToString());
            records.Add(record);
        }

        return records;
    }
}
