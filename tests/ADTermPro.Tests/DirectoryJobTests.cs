/*
 * Runs each directory job against a StandInDirectory built for each test: connecting, user and
 * group search, OU browsing and preloading, schema attribute lookup, single-user termination,
 * cleanup, startup cleanup and bulk CSV termination. StandInDirectory.ConnectAsync decides which
 * service instances AppServiceFactory hands out, so each test connects after creating its objects
 * and before calling a service. Object names carry _directory.Tag so that searches find only this
 * test's objects. Tests that make live changes connect with useLdaps true.
 */
using ADTermPro.Models;
using ADTermPro.Services;

namespace ADTermPro.Tests;

// The directory jobs, through the services AppServiceFactory joins, against the stand-in DC.
public sealed class DirectoryJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory, which
    /// Dispose releases.
    /// </summary>
    private readonly StandInDirectory _directory = new();

    public void Dispose() => _directory.Dispose();

    [Fact]
    public async Task Connect_GivesTheSecurityModeOrTheReasonItFailed()
    {
        // Plain LDAP gives read-only mode and LDAPS gives full access, and after the LDAPS
        // connection the factory hands out the LDAP termination service.
        Assert.Equal(DirectorySecurityMode.LdapReadOnly, (await StandInDirectory.ConnectAsync(useLdaps: false)).SecurityMode);
        Assert.Equal(DirectorySecurityMode.LdapsFullAccess, (await StandInDirectory.ConnectAsync(useLdaps: true)).SecurityMode);
        Assert.True(AppServiceFactory.HasLdapsWriteAccess);
        Assert.IsType<LdapTerminationExecutionService>(AppServiceFactory.TerminationExecutionService);

        // A host that can't be reached leaves the factory disconnected with the unavailable
        // termination service. The failure is logged with LastError as the entry summary.
        var failed = await StandInDirectory.ConnectAsync(useLdaps: true, host: "missing.adterm.test");

        Assert.False(failed.IsConnected);
        Assert.Equal(DirectorySecurityMode.Disconnected, AppServiceFactory.CurrentDirectorySecurityMode);
        Assert.False(string.IsNullOrWhiteSpace(failed.LastError));
        Assert.IsType<UnavailableTerminationExecutionService>(AppServiceFactory.TerminationExecutionService);
        Assert.Contains(ActivityLogService.Load(), entry => entry.Title == "Directory Connection Failed" && entry.Summary == failed.LastError);
    }

    [Fact]
    public async Task FindUsers_BySearchAndByPrincipalName()
    {
        var annDn = _directory.CreateUser(_directory.RootOu, $"{_directory.Tag}ann", attributes: ("title", "Analyst"));
        _directory.CreateUser(_directory.RootOu, $"{_directory.Tag}bob");
        await StandInDirectory.ConnectAsync(useLdaps: false);

        // Searching by the tag finds both users, returned as ann then bob.
        var found = await AppServiceFactory.DirectoryUserSearchService.SearchUsersAsync(_directory.Tag);
        var byUpn = await AppServiceFactory.DirectoryUserSearchService.FindUserByPrincipalNameAsync($"{_directory.Tag}ann@adterm.test");

        Assert.Equal([$"{_directory.Tag}ann", $"{_directory.Tag}bob"], found.Select(user => user.SamAccountName));
        Assert.Equal(annDn, byUpn?.DistinguishedName);
        Assert.Equal("Analyst", byUpn?.JobTitle);
        Assert.Equal($"{_directory.Tag}ann display", byUpn?.DisplayName);
        // An unknown UPN gives null rather than an exception.
        Assert.Null(await AppServiceFactory.DirectoryUserSearchService.FindUserByPrincipalNameAsync($"{_directory.Tag}nobody@adterm.test"));
    }

    [Fact]
    public async Task BrowseOus_RootChildrenAndPreloadedSubtree()
    {
        var sales = _directory.CreateOu("Sales", _directory.RootOu);
        _directory.CreateOu("Leavers", sales);
        await StandInDirectory.ConnectAsync(useLdaps: false);
        // After a plain LDAP connection the OU service is the read-only LDAP type, which exposes
        // PreloadSubtreeAsync.
        var ouService = (LdapReadOnlyDirectoryOuService)AppServiceFactory.DirectoryOuService;

        var root = await ouService.GetRootNodesAsync();
        var testOu = Assert.Single(root, node => node.DistinguishedName == _directory.RootOu);
        Assert.True(testOu.HasChildren);
        // GetChildrenAsync returns only direct children: Sales, not Leavers beneath it.
        var children = await ouService.GetChildrenAsync(_directory.RootOu);
        Assert.Equal(["Sales"], children.Select(node => node.Name));

        // Preloading reports a positive count and fills the shared PreloadCache, from which
        // Sales's children can then be read.
        Assert.True(await ouService.PreloadSubtreeAsync() > 0);
        Assert.True(AppServiceFactory.PreloadCache.IsOuCacheReady);
        Assert.True(AppServiceFactory.PreloadCache.TryGetOuChildren(sales, out var cached));
        Assert.Equal(["Leavers"], cached.Select(node => node.Name));
    }

    [Fact]
    public async Task LookUpGroupsAndSchemaAttributes()
    {
        _directory.CreateGroup(_directory.RootOu, $"{_directory.Tag}-finance");
        await StandInDirectory.ConnectAsync(useLdaps: false);

        // The search text is a prefix of the group name.
        var groups = await AppServiceFactory.DirectoryGroupLookupService.SearchGroupsAsync($"{_directory.Tag}-fin");
        var attributes = await AppServiceFactory.DirectoryAttributeLookupService.SearchAttributesAsync("department");

        Assert.Equal($"{_directory.Tag}-finance", Assert.Single(groups).SamAccountName);
        Assert.Contains(attributes, attribute => attribute.AttributeName == "department");
        Assert.DoesNotContain(attributes, attribute => attribute.AttributeName == "userAccountControl");
    }

    [Fact]
    public async Task Terminate_DisableAndMove_DryRunChangesNothingAndLiveDoesEveryStep()
    {
        var staff = _directory.CreateOu("Staff", _directory.RootOu);
        var disabled = _directory.CreateOu("Disabled", _directory.RootOu);
        // Five attributes are set so the live run can show which are cleared (department,
        // telephone, office) and which stay (company). The title is replaced instead of cleared.
        var userDn = _directory.CreateUser(staff, $"{_directory.Tag}eve", attributes: [("title", "Engineer"), ("department", "R&D"), ("telephoneNumber", "555"), ("physicalDeliveryOfficeName", "Room 4"), ("company", "Example")]);
        // The user belongs to two groups. The ClearOnly list below names only the projects group,
        // so the keep group must survive.
        var keptGroup = _directory.CreateGroup(_directory.RootOu, $"{_directory.Tag}-keep", userDn);
        var removedGroup = _directory.CreateGroup(_directory.RootOu, $"{_directory.Tag}-projects", userDn);
        await StandInDirectory.ConnectAsync(useLdaps: true);
        var config = TerminationConfig.CreateDefault();
        config.DisabledOu = disabled;
        config.DescriptionTemplate = "Terminated {termDate}";
        config.EnableJobTitleUpdate = true;
        config.ReplacementJobTitle = "Former employee";
        config.GroupHandlingMode = GroupHandlingMode.ClearOnly;
        config.ManagedGroupEntries = [$"{_directory.Tag}-projects"];
        config.AttributeHandlingMode = AttributeHandlingMode.ClearOnly;
        // Office is looked up by display name in the catalog; the live checks show its attribute
        // is physicalDeliveryOfficeName.
        config.ManagedAttributeEntries = ["department", "telephoneNumber", TerminationManagedAttributeCatalog.Definitions.First(attribute => attribute.DisplayName == "Office").AttributeName];

        var dryRun = await Terminate(ExecutionMode.DryRun, TerminationMode.DisableAndMove, config, userDn);

        Assert.Equal(ExecutionResultStatus.Success, dryRun.Status);
        // Every step other than Disable Account must be marked dry-run skipped; the step name is
        // passed as the failure message.
        Assert.All(dryRun.TargetResults[0].StepResults.Where(step => step.StepName != "Disable Account"), step => Assert.True(step.IsDryRunSkipped, step.StepName));
        // The dry run leaves userAccountControl, title and both memberships as they were.
        Assert.Equal("544", _directory.Read(userDn, "userAccountControl"));
        Assert.Equal("Engineer", _directory.Read(userDn, "title"));
        Assert.Equal(2, _directory.ReadAll(userDn, "memberOf")!.Length);
        // The dry-run entry title starts in lower case with this phrase.
        Assert.StartsWith("termination dry run simulated", ExecutionActivityEntryFactory.CreateTerminationEntry(dryRun).Title);

        var live = await Terminate(ExecutionMode.Live, TerminationMode.DisableAndMove, config, userDn);

        Assert.Equal(ExecutionResultStatus.Success, live.Status);
        Assert.Equal("Success", ExecutionActivityEntryFactory.CreateTerminationEntry(live).StatusDisplay);
        Assert.False(_directory.Exists(userDn));
        // The move keeps the CN and places the user under the Disabled OU, so the original DN no
        // longer exists.
        var movedDn = $"CN={_directory.Tag}eve,{disabled}";
        // Masking userAccountControl with 2 checks that this flag bit is now set. accountExpires
        // must then differ from Int64.MaxValue.
        Assert.Equal(2, int.Parse(_directory.Read(movedDn, "userAccountControl")!) & 2);
        Assert.NotEqual("9223372036854775807", _directory.Read(movedDn, "accountExpires"));
        // {termDate} in the template is rendered as the local date in MM/dd/yyyy form.
        Assert.Equal($"Terminated {DateTime.Now:MM/dd/yyyy}", _directory.Read(movedDn, "description"));
        Assert.Equal("Former employee", _directory.Read(movedDn, "title"));
        // Only the unlisted group remains in memberOf, and the listed group's member list is
        // empty.
        Assert.Equal([keptGroup], _directory.ReadAll(movedDn, "memberOf")!);
        Assert.Empty(_directory.ReadAll(removedGroup, "member")!);
        Assert.Empty(_directory.ReadAll(movedDn, "department")!);
        Assert.Empty(_directory.ReadAll(movedDn, "telephoneNumber")!);
        Assert.Empty(_directory.ReadAll(movedDn, "physicalDeliveryOfficeName")!);
        // company was not in the managed list, so it keeps its value.
        Assert.Equal("Example", _directory.Read(movedDn, "company"));
    }

    [Fact]
    public async Task Terminate_DeleteImmediately_RemovesTheUser()
    {
        var userDn = _directory.CreateUser(_directory.RootOu, $"{_directory.Tag}del");
        await StandInDirectory.ConnectAsync(useLdaps: true);

        // Delete mode with the default config removes the user outright.
        var result = await Terminate(ExecutionMode.Live, TerminationMode.DeleteImmediately, TerminationConfig.CreateDefault(), userDn);

        Assert.Equal(ExecutionResultStatus.Success, result.Status);
        Assert.False(_directory.Exists(userDn));
    }

    [Fact]
    public async Task LiveChanges_OverPlainLdap_AreRefused()
    {
        var userDn = _directory.CreateUser(_directory.RootOu, $"{_directory.Tag}safe");
        await StandInDirectory.ConnectAsync(useLdaps: false);

        // Over plain LDAP, both a live termination and a live cleanup throw
        // InvalidOperationException, and the user is still there afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Terminate(ExecutionMode.Live, TerminationMode.DeleteImmediately, TerminationConfig.CreateDefault(), userDn));
        await Assert.ThrowsAsync<InvalidOperationException>(() => AppServiceFactory.CleanupExecutionService.ExecuteAsync(new CleanupRequest { ExecutionMode = ExecutionMode.Live }));
        Assert.True(_directory.Exists(userDn));
    }

    [Fact]
    public async Task Cleanup_PreviewsAndDeletesOnlyAccountsPastTheThreshold()
    {
        // Both accounts are disabled; accountExpires is set 100 and 5 days in the past as Windows
        // file times.
        var oldDn = _directory.CreateUser(_directory.RootOu, $"{_directory.Tag}old", disabled: true, ("accountExpires", FileTime(-100)));
        var recentDn = _directory.CreateUser(_directory.RootOu, $"{_directory.Tag}new", disabled: true, ("accountExpires", FileTime(-5)));
        await StandInDirectory.ConnectAsync(useLdaps: true);
        var config = TerminationConfig.CreateDefault();
        config.CleanupOu = _directory.RootOu;
        // With a 30-day threshold, only the account that expired 100 days ago qualifies; the one
        // that expired 5 days ago does not.
        config.CleanupThresholdDays = 30;

        var preview = await AppServiceFactory.CleanupExecutionService.PreviewAsync(new CleanupRequest { Configuration = config });
        Assert.Equal(2, preview.ScannedAccountCount);
        Assert.Equal([oldDn], preview.EligibleCandidates.Select(candidate => candidate.DistinguishedName));

        // No ExecutionMode is set here, and the result counts the eligible account as dry-run
        // skipped and leaves it in place.
        var dryRun = await AppServiceFactory.CleanupExecutionService.ExecuteAsync(new CleanupRequest { Configuration = config });
        Assert.Equal(1, dryRun.DryRunSkippedAccountCount);
        Assert.True(_directory.Exists(oldDn));

        // The live run receives the preview's counts and candidates as its preflight data.
        var live = await AppServiceFactory.CleanupExecutionService.ExecuteAsync(new CleanupRequest
        {
            ExecutionMode = ExecutionMode.Live,
            Configuration = config,
            PreflightScannedAccountCount = preview.ScannedAccountCount,
            PreflightEligibleAccountCount = preview.EligibleAccountCount,
            PreflightCandidates = preview.EligibleCandidates
        });
        Assert.Equal(1, live.DeletedAccountCount);
        Assert.Equal("Success", ExecutionActivityEntryFactory.CreateCleanupEntry(live).StatusDisplay);
        Assert.False(_directory.Exists(oldDn));
        Assert.True(_directory.Exists(recentDn));
    }

    [Fact]
    public async Task StartupCleanup_RunsDryRunOnlyAndLogsIt()
    {
        var oldDn = _directory.CreateUser(_directory.RootOu, $"{_directory.Tag}old", disabled: true, ("accountExpires", FileTime(-100)));
        await StandInDirectory.ConnectAsync(useLdaps: true);
        await AppServiceFactory.InitializeAsync();
        // A cleanup profile named by the tag points at the test OU and is made the default, so
        // startup cleanup scans these accounts.
        CleanupProfileService.SaveProfile(new CleanupProfile { ProfileName = _directory.Tag, CleanupOu = _directory.RootOu, CleanupThresholdDays = 30 });
        CleanupProfileService.SaveDefaultProfileName(_directory.Tag);
        var config = TerminationConfigService.Load();
        config.CleanupOnStartup = true;
        try
        {
            TerminationConfigService.Save(config);
            // Clearing the log first lets Assert.Single prove that one startup run writes exactly
            // one entry.
            ActivityLogService.Clear();
            await StartupCleanupService.RunIfConfiguredAsync();

            var entry = Assert.Single(ActivityLogService.Load());
            Assert.Equal(ActivityType.Cleanup, entry.ActivityType);
            Assert.Equal("Dry Run", entry.ExecutionData.ExecutionMode);
            Assert.True(_directory.Exists(oldDn));

            // With Live mode saved, startup cleanup refuses to delete and records the block in the
            // newest entry, at index 0.
            config.ExecutionMode = ExecutionMode.Live;
            TerminationConfigService.Save(config);
            await StartupCleanupService.RunIfConfiguredAsync();

            Assert.Contains("Live startup cleanup is blocked for safety", ActivityLogService.Load()[0].Details);
            Assert.True(_directory.Exists(oldDn));
        }
        finally
        {
            // Restores the default config and default cleanup profile name so later tests see the
            // stored settings unchanged.
            TerminationConfigService.Save(TerminationConfig.CreateDefault());
            CleanupProfileService.SaveDefaultProfileName(CleanupProfileService.DefaultBuiltInProfileName);
        }
    }

    [Fact]
    public async Task BulkCsv_DryRunOfTwoProfileGroups_IsLoggedPerGroup()
    {
        var annDn = _directory.CreateUser(_directory.RootOu, $"{_directory.Tag}ann");
        var bobDn = _directory.CreateUser(_directory.RootOu, $"{_directory.Tag}bob");
        await StandInDirectory.ConnectAsync(useLdaps: true);
        // ann's empty profile cell takes the saved default profile, Disable and Move here, and bob
        // names Delete Immediately, which gives two groups.
        var rows = BulkTerminationCsvService.Parse($"UserPrincipalName,Profile\n{_directory.Tag}ann@adterm.test,\n{_directory.Tag}bob@adterm.test,Delete Immediately\n");

        await BulkTerminationCsvService.ResolveAsync(rows, AppServiceFactory.DirectoryUserSearchService);
        var entries = new List<ActivityEntry>();
        foreach (var request in BulkTerminationCsvService.BuildRequests(rows))
        {
            var result = await AppServiceFactory.TerminationExecutionService.ExecuteAsync(request);
            // ApplyResult writes each group's outcome back to its rows, so every row ends with an
            // Outcome.
            BulkTerminationCsvService.ApplyResult(rows, result);
            entries.Add(ExecutionActivityEntryFactory.CreateTerminationEntry(result, isBulkCsv: true, isRetry: false, request.Targets.Count));
        }

        // Each title ends in Dry Run because requests take the saved config's execution mode. Both
        // users stay, and ann's userAccountControl is unchanged.
        Assert.Equal(["Bulk CSV Termination - Disable and Move - 1 row(s) - Dry Run", "Bulk CSV Termination - Delete Immediately - 1 row(s) - Dry Run"], entries.Select(entry => entry.Title));
        Assert.All(rows, row => Assert.NotEmpty(row.Outcome));
        Assert.True(_directory.Exists(annDn) && _directory.Exists(bobDn));
        Assert.Equal("544", _directory.Read(annDn, "userAccountControl"));
    }

    /// <summary>
    /// Runs one termination for a single target identified by DN, through whichever execution
    /// service the last connection set.
    /// </summary>
    private static Task<TerminationExecutionResult> Terminate(ExecutionMode executionMode, TerminationMode mode, TerminationConfig config, string userDn) =>
        AppServiceFactory.TerminationExecutionService.ExecuteAsync(new TerminationRequest
        {
            ExecutionMode = executionMode,
            Mode = mode,
            Configuration = config,
            Targets = [new TerminationTarget { DisplayName = "Test user", DistinguishedName = userDn }]
        });

    /// <summary>
    /// Returns the current UTC time shifted by the given number of days, as a Windows file time
    /// string; FileTime(-100) is 100 days ago.
    /// </summary>
    private static string FileTime(int days) => DateTime.UtcNow.AddDays(days).ToFileTimeUtc().ToString();
}
