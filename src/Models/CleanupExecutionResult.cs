/*
 * Summarizes a finished cleanup from its per-target results. Every count except
 * ScannedAccountCount is recomputed from TargetResults on each read, and the preflight counts are
 * read from the request. Status and Summary both branch on these counts, so a change in how
 * targets report eligibility, deletion or status changes both.
 */
namespace ADTermPro.Models;

public sealed class CleanupExecutionResult
{
    public CleanupRequest Request { get; init; } = new();
    public int ScannedAccountCount { get; init; }
    public int? PreflightScannedAccountCount => Request.PreflightScannedAccountCount;
    public int? PreflightEligibleAccountCount => Request.PreflightEligibleAccountCount;
    public int EligibleAccountCount => TargetResults.Count(target => target.IsEligible);
    public int DeletedAccountCount => TargetResults.Count(target => target.WasDeleted);
    public int DryRunSkippedAccountCount => TargetResults.Count(target => target.WasDeleteSkippedDryRun);
    public int CompletedAccountCount => DeletedAccountCount + DryRunSkippedAccountCount;
    public int AccountCountWithIssues => TargetResults.Count(target => target.Status == ExecutionResultStatus.CompletedWithIssues);
    public int FailedAccountCount => TargetResults.Count(target => target.Status == ExecutionResultStatus.Failed);
    /// <summary>
    /// For example, 10 scanned and 4 eligible gives 6 skipped.
    /// </summary>
    public int SkippedAccountCount => ScannedAccountCount - EligibleAccountCount;

    public List<CleanupTargetResult> TargetResults { get; init; } = new();

    /// <summary>
    /// With no eligible accounts, the result is Success unless some target failed. Otherwise, no
    /// failures and no issues means Success, and any deletion, dry-run skip or issue means
    /// CompletedWithIssues. For example, 5 eligible with 3 deleted and 2 failed gives
    /// CompletedWithIssues, while 2 eligible with both failed and none deleted gives Failed.
    /// </summary>
    public ExecutionResultStatus Status
    {
        get
        {
            if (EligibleAccountCount == 0)
            {
                return FailedAccountCount == 0
                    ? ExecutionResultStatus.Success
                    : ExecutionResultStatus.Failed;
            }

            if (FailedAccountCount == 0 && AccountCountWithIssues == 0)
                return ExecutionResultStatus.Success;

            if (DeletedAccountCount > 0 || DryRunSkippedAccountCount > 0 || AccountCountWithIssues > 0)
                return ExecutionResultStatus.CompletedWithIssues;

            return ExecutionResultStatus.Failed;
        }
    }

    public bool IsSuccess => Status == ExecutionResultStatus.Success;
    public bool HasPartialFailures => Status == ExecutionResultStatus.CompletedWithIssues;

    /// <summary>
    /// The checks run in order: no eligible accounts, then a dry run without failures, then
    /// failures, then plain deletion. A dry run with failures takes the failure branch. Issues
    /// without failures reach the last branch, which reports only the deleted count. For example, 4
    /// deleted, 1 with issues and 2 failed reads "Completed: 4. Partial failure: 1. Failed: 2."
    /// </summary>
    public string Summary
    {
        get
        {
            if (EligibleAccountCount == 0)
            {
                return PreflightEligibleAccountCount is null
                    ? $"Cleanup scanned {ScannedAccountCount} account(s). No eligible accounts were found."
                    : $"Cleanup previewed {PreflightEligibleAccountCount.Value} eligible account(s), but none remained eligible during final safety revalidation. No accounts were deleted.";
            }

            if (Request.ExecutionMode == ExecutionMode.DryRun && FailedAccountCount == 0)
                return $"Cleanup dry run evaluated {EligibleAccountCount} eligible account(s). No directory writes were performed. Dry-run skipped deletes: {DryRunSkippedAccountCount}.";

            if (FailedAccountCount > 0)
            {
                if (CompletedAccountCount <= 0)
                {
                    return PreflightEligibleAccountCount is null
                        ? $"Cleanup failed for {EligibleAccountCount} eligible account(s)."
                        : $"Cleanup previewed {PreflightEligibleAccountCount.Value} eligible account(s) and failed for {EligibleAccountCount} eligible account(s).";
                }

                return PreflightEligibleAccountCount is null
                    ? $"Cleanup completed with partial failure. Completed: {CompletedAccountCount}. Partial failure: {AccountCountWithIssues}. Failed: {FailedAccountCount}."
                    : $"Cleanup previewed {PreflightEligibleAccountCount.Value} eligible account(s) and completed with partial failure. Completed: {CompletedAccountCount}. Partial failure: {AccountCountWithIssues}. Failed: {FailedAccountCount}.";
            }

            return PreflightEligibleAccountCount is null
                ? $"Cleanup deleted {DeletedAccountCount} eligible account(s)."
                : $"Cleanup previewed {PreflightEligibleAccountCount.Value} eligible account(s) and deleted {DeletedAccountCount} account(s).";
        }
    }
}
