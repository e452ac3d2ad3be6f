/*
 * Exercises the activity log end to end: the static ActivityLogService store, the
 * ActivityPageViewModel that lists, filters, exports and clears it, recovery from a locked or
 * unreadable log file, and how ExecutionActivityEntryFactory turns termination and cleanup results
 * into entries with statuses, titles and metrics. The tests share one log file through static
 * calls, so each starts by clearing the log or consuming any pending recovery notice before it
 * asserts.
 */
using ADTermPro.Models;
using ADTermPro.Services;
using ADTermPro.ViewModels;

namespace ADTermPro.Tests;

public sealed class ActivityLogTests
{
    [Fact]
    public void ActivityPage_ListsFiltersExportsAndClearsTheLog()
    {
        ActivityLogService.Clear();
        // The title starts with '=' and the summary holds a comma, so the export below must
        // neutralise a spreadsheet formula and quote a field.
        ActivityLogService.Append(new ActivityEntry { ActivityType = ActivityType.Termination, Title = "=HYPERLINK(\"x\")", Summary = "Terminated, one user", PerformedBy = "admin" });
        ActivityLogService.Append(new ActivityEntry { ActivityType = ActivityType.Cleanup, Title = "Cleanup run", Summary = "Nothing to delete" });

        var viewModel = new ActivityPageViewModel();
        viewModel.Refresh();
        Assert.Equal(2, viewModel.Entries.Count);
        // Only the cleanup entry's summary matches, which leaves one row and marks a filter as
        // active.
        viewModel.SearchText = "Nothing to delete";
        Assert.Single(viewModel.Entries);
        Assert.True(viewModel.HasActiveFilters);
        viewModel.ResetFilters();

        var csvPath = Path.Combine(TestEnvironment.NewFolder(), "activity.csv");
        // ResetFilters brings both entries back, so Export writes and returns 2 rows.
        Assert.Equal(2, viewModel.Export(csvPath));
        var csv = File.ReadAllText(csvPath);
        // The file opens with a UTF-8 byte order mark before the header row.
        Assert.StartsWith("\uFEFFTimestamp,Action,Target,Status", csv);
        Assert.Contains("\"Terminated, one user\"", csv);
        Assert.DoesNotContain(",=HYPERLINK", csv);
        // The formula title gets a leading apostrophe, and its inner quotes are doubled inside the
        // quoted field.
        Assert.Contains("\"'=HYPERLINK(\"\"x\"\")\"", csv);

        // Clearing through the view model empties the stored log too, not only the visible list.
        viewModel.Clear();
        Assert.False(viewModel.HasEntries);
        Assert.Empty(ActivityLogService.Load());
    }

    [Fact]
    public void UnreadableLog_IsBackedUpAndReplacedByARecoveryEntry()
    {
        ActivityLogService.Append(new ActivityEntry { Title = "Before corruption" });
        // Discards any notice left by an earlier test, so the checks below see only this test's
        // outcome.
        ActivityLogRecoveryNotice.TryConsume(out _);
        // FileShare.None locks the log. Load must let the IOException through rather than treat a
        // locked file as corrupt, so the entry survives and no notice is raised.
        using (new FileStream(ActivityLogService.LogFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.Throws<IOException>(() => ActivityLogService.Load());
        }

        Assert.Contains(ActivityLogService.Load(), entry => entry.Title == "Before corruption");
        Assert.False(ActivityLogRecoveryNotice.TryConsume(out _));
        // Invalid JSON is what triggers recovery: Load moves the bad content to a backup file and
        // starts a new log holding a single recovery entry.
        File.WriteAllText(ActivityLogService.LogFilePath, "{ not json");
        ActivityLogRecoveryNotice.TryConsume(out _);

        var entries = ActivityLogService.Load();

        Assert.Single(entries);
        Assert.True(ActivityLogRecoveryNotice.TryConsume(out var warning));
        Assert.NotNull(warning!.BackupPath);
        Assert.Equal("{ not json", File.ReadAllText(warning.BackupPath!));
        // The notice is raised once; a second Load sees the rebuilt log and raises nothing.
        Assert.Single(ActivityLogService.Load());
        Assert.False(ActivityLogRecoveryNotice.TryConsume(out _));
    }

    [Fact]
    public void EntryFactory_CountsTerminationAndCleanupOutcomes()
    {
        var request = new TerminationRequest { ExecutionMode = ExecutionMode.Live, SelectedProfileName = "Disable and Move", RequestedBy = "admin" };
        // Ann has all steps succeed, Bob one of two and Cid none. That gives Success, Partial
        // Failure and Failed per target, and Partial Failure overall.
        var termination = new TerminationExecutionResult
        {
            Request = request,
            TargetResults =
            [
                Target("Ann", Step(true), Step(true)),
                Target("Bob", Step(true), Step(false)),
                Target("Cid", Step(false))
            ]
        };

        var entry = ExecutionActivityEntryFactory.CreateTerminationEntry(termination);
        Assert.Equal(ActivityType.Termination, entry.ActivityType);
        Assert.Equal("Partial Failure", entry.StatusDisplay);
        Assert.Equal(3, entry.RelatedUserCount);
        Assert.Equal(["Success", "Partial Failure", "Failed"], entry.ExecutionData.Targets.Select(target => target.StatusDisplay));
        Assert.Contains("Succeeded: 1. Partial failure: 1. Failed: 1.", entry.Summary);

        // The title uses requestedRowCount (4), not the three targets, and isRetry adds a Retry
        // metric.
        var bulk = ExecutionActivityEntryFactory.CreateTerminationEntry(termination, isBulkCsv: true, isRetry: true, requestedRowCount: 4);
        Assert.StartsWith("Bulk CSV Termination - Disable and Move - 4 row(s) - Live", bulk.Title);
        Assert.Contains(bulk.ExecutionData.Metrics, metric => metric.Value == "Retry");

        // One eligible account is skipped by the dry run and one is ineligible. The expected
        // Skipped value of 4 matches the 5 scanned accounts less the one eligible account.
        var cleanup = new CleanupExecutionResult
        {
            Request = new CleanupRequest { ExecutionMode = ExecutionMode.DryRun },
            ScannedAccountCount = 5,
            TargetResults =
            [
                new CleanupTargetResult { Username = "old", IsEligible = true, StepResults = [new CleanupStepResult { StepName = "Delete Account", IsSuccess = true, IsDryRunSkipped = true }] },
                new CleanupTargetResult { Username = "new", IsEligible = false, StepResults = [new CleanupStepResult { StepName = "Revalidate Candidate", IsSuccess = true }] }
            ]
        };
        var cleanupEntry = ExecutionActivityEntryFactory.CreateCleanupEntry(cleanup);
        Assert.Equal("Success", cleanupEntry.StatusDisplay);
        Assert.Contains(cleanupEntry.ExecutionData.Metrics, metric => metric is { Label: "Dry Run Skipped", Value: "1" });
        Assert.Contains(cleanupEntry.ExecutionData.Metrics, metric => metric is { Label: "Skipped", Value: "4" });
    }

    /// <summary>
    /// Username is the display name in lower case, so "Ann" becomes "ann".
    /// </summary>
    private static TerminationTargetResult Target(string name, params TerminationStepResult[] steps) =>
        new() { Target = new TerminationTarget { DisplayName = name, Username = name.ToLowerInvariant() }, StepResults = [.. steps] };

    private static TerminationStepResult Step(bool success) => new() { StepName = "Disable Account", IsSuccess = success };
}
