/*
 * Turns the result of a termination run or a deferred cleanup run into an ActivityEntry for the
 * activity log. Each public method first derives counts from the per-target results, then builds a
 * structured ActivityExecutionData tree (overall status, metrics, targets, steps) and separate
 * title and summary strings. BuildLegacyDetails then flattens that same tree into a plain-text
 * Details block, so the structured and text views always show the same values. The class keeps no
 * state; each call reads only the result passed in, plus the default cleanup profile name for
 * cleanup entries.
 */
using ADTermPro.Models;

namespace ADTermPro.Services;

/// <summary>
/// Static and stateless, so calls may run in any order; the helpers below take everything they need
/// as arguments.
/// </summary>
public static class ExecutionActivityEntryFactory
{
    /// <summary>
    /// Builds a termination entry. isBulkCsv switches the title, summary, Kind and metrics to the
    /// bulk CSV layout; isRetry only changes the attempt label; requestedRowCount overrides the row
    /// figure shown in the bulk layout and in the Rows metric. Throws ArgumentNullException on a
    /// null result before any property is read.
    /// </summary>
    public static ActivityEntry CreateTerminationEntry(TerminationExecutionResult result, bool isBulkCsv = false, bool isRetry = false, int? requestedRowCount = null)
    {
        ArgumentNullException.ThrowIfNull(result);

        var modeDisplay = result.Request.Mode.ToDisplayName();
        // A null, empty or whitespace-only profile name is shown as the fixed fallback label, both
        // here and in the legacy details header.
        var profileDisplay = ValueOrDefault(result.Request.SelectedProfileName, "Current Saved Settings");
        // The row count falls back to the attempted target count when the caller passes none. A
        // caller passing 10 when 8 targets were attempted gets Rows: 10 but Targets: 8.
        var effectiveRowCount = requestedRowCount ?? result.AttemptedTargetCount;
        // Partial and failed counts come from the per-target statuses, not from the overall
        // status, so an overall failure can still show some targets as partial.
        var partialTargetCount = result.TargetResults.Count(target => target.Status == ExecutionResultStatus.CompletedWithIssues);
        var failedTargetCount = result.TargetResults.Count(target => target.Status == ExecutionResultStatus.Failed);
        var bulkSourceLabel = "Bulk CSV Termination";
        // In the summary this label is lower-cased, giving "initial run" or "retry" in the
        // sentence, while the Attempt metric keeps the capitalised form.
        var attemptLabel = isRetry ? "Retry" : "Initial Run";

        // Bulk titles ignore status entirely and show profile, row count and execution mode, for
        // example "Bulk CSV Termination - Default - 5 row(s) - " followed by the mode name.
        // Non-bulk titles branch on dry run and then on status. Only the Success arm reports the
        // successful count; the other arms report the attempted count. Any status other than
        // Success or CompletedWithIssues falls to the failed wording.
        var title = isBulkCsv
            ? $"{bulkSourceLabel} - {profileDisplay} - {effectiveRowCount} row(s) - {result.Request.ExecutionMode.ToDisplayName()}"
            : result.Request.ExecutionMode == ExecutionMode.DryRun
                ? result.Status switch
                {
                    ExecutionResultStatus.Success => $"termination dry run simulated for {result.SuccessfulTargetCount} user(s)",
                    ExecutionResultStatus.CompletedWithIssues => $"termination dry run partial failure for {result.AttemptedTargetCount} user(s)",
                    _ => $"termination dry run failed for {result.AttemptedTargetCount} user(s)"
                }
                : result.Status switch
                {
                    ExecutionResultStatus.Success => $"termination completed for {result.SuccessfulTargetCount} user(s)",
                    ExecutionResultStatus.CompletedWithIssues => $"termination partial failure for {result.AttemptedTargetCount} user(s)",
                    _ => $"termination failed for {result.AttemptedTargetCount} user(s)"
                };

        // The summary follows the same branching as the title. The non-bulk summaries always
        // append the succeeded, partial and failed counts, so a reader sees the breakdown
        // whichever wording is chosen.
        var summary = isBulkCsv
            ? $"{bulkSourceLabel} {attemptLabel.ToLowerInvariant()} for profile {profileDisplay}. Mode: {result.Request.ExecutionMode.ToDisplayName()}. Rows: {effectiveRowCount}. Succeeded: {result.SuccessfulTargetCount}. Partial: {partialTargetCount}. Failed: {failedTargetCount}."
            : result.Request.ExecutionMode == ExecutionMode.DryRun
                ? result.Status switch
                {
                    ExecutionResultStatus.Success => $"{modeDisplay} dry run simulated {result.AttemptedTargetCount} queued user(s). Succeeded: {result.SuccessfulTargetCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}.",
                    ExecutionResultStatus.CompletedWithIssues => $"{modeDisplay} dry run partial failure. Succeeded: {result.SuccessfulTargetCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}.",
                    _ => $"{modeDisplay} dry run failed for {result.AttemptedTargetCount} queued user(s). Succeeded: {result.SuccessfulTargetCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}."
                }
                : result.Status switch
                {
                    ExecutionResultStatus.Success => $"{modeDisplay} completed for {result.AttemptedTargetCount} queued user(s). Succeeded: {result.SuccessfulTargetCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}.",
                    ExecutionResultStatus.CompletedWithIssues => $"{modeDisplay} partial failure. Succeeded: {result.SuccessfulTargetCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}.",
                    _ => $"{modeDisplay} failed for {result.AttemptedTargetCount} queued user(s). Succeeded: {result.SuccessfulTargetCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}."
                };

        // The structured tree mirrors the result one-to-one: one target node per TargetResults
        // entry and one step node per StepResults entry, in their original order. Both lists are
        // materialised with ToList so later reads do not re-run the projections.
        var data = new ActivityExecutionData
        {
            Kind = isBulkCsv ? bulkSourceLabel : "Termination",
            StatusDisplay = ToStatusDisplay(result.Status),
            ExecutionMode = result.Request.ExecutionMode.ToDisplayName(),
            ProfileName = profileDisplay,
            OperationMode = result.Request.Mode.ToDisplayName(),
            OverallSummary = result.Summary,
            Metrics = BuildTerminationMetrics(isBulkCsv, bulkSourceLabel, attemptLabel, effectiveRowCount, result.AttemptedTargetCount, result.SuccessfulTargetCount, partialTargetCount, failedTargetCount),
            Targets = result.TargetResults.Select(target => new ActivityExecutionTargetNode
            {
                Identity = $"{target.Target.DisplayName} ({target.Target.Username})",
                SecondaryInfo = target.Target.JobTitle,
                StatusDisplay = ToStatusDisplay(target.Status),
                Summary = BuildTerminationTargetSummary(target),
                Properties = BuildTerminationTargetProperties(target),
                Steps = target.StepResults.Select(step => new ActivityExecutionStepNode
                {
                    StepName = step.StepName,
                    StatusDisplay = ToStatusDisplay(step),
                    Summary = step.Summary,
                    Details = step.Details
                }).ToList()
            }).ToList()
        };

        // The Details text is built from the finished data object, so it has to come after the
        // data object is complete. RelatedUserCount is the attempted target count, not the success
        // count.
        return new ActivityEntry
        {
            ActivityType = ActivityType.Termination,
            Title = title,
            Summary = summary,
            Details = BuildLegacyDetails(data, result.Request.RequestedBy, result.Request.RequestedAtUtc),
            PerformedBy = result.Request.RequestedBy,
            RelatedUserCount = result.AttemptedTargetCount,
            TerminationMode = modeDisplay,
            ExecutionData = data
        };
    }

    /// <summary>
    /// Builds a cleanup entry. Unlike termination, the profile name is read through
    /// CleanupProfileService rather than taken from the request, and the operation mode is a fixed
    /// label. Throws ArgumentNullException on a null result.
    /// </summary>
    public static ActivityEntry CreateCleanupEntry(CleanupExecutionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Same per-target classification as termination. BuildCleanupSummary recomputes these two
        // counts from the same list.
        var partialTargetCount = result.TargetResults.Count(target => target.Status == ExecutionResultStatus.CompletedWithIssues);
        var failedTargetCount = result.TargetResults.Count(target => target.Status == ExecutionResultStatus.Failed);

        // There are always seven metrics. The fourth swaps both label and value on dry run,
        // showing the dry-run skipped count instead of the deleted count. Previewed Eligible shows
        // "N/A" when no preflight count exists.
        var data = new ActivityExecutionData
        {
            Kind = "Cleanup",
            StatusDisplay = ToStatusDisplay(result.Status),
            ExecutionMode = result.Request.ExecutionMode.ToDisplayName(),
            ProfileName = CleanupProfileService.LoadDefaultProfileName(),
            OperationMode = "Deferred Cleanup",
            OverallSummary = result.Summary,
            Metrics = new List<ActivityExecutionMetric>
            {
                new() { Label = "Scanned", Value = result.ScannedAccountCount.ToString() },
                new() { Label = "Eligible", Value = result.EligibleAccountCount.ToString() },
                new() { Label = "Previewed Eligible", Value = result.PreflightEligibleAccountCount?.ToString() ?? "N/A" },
                new() { Label = result.Request.ExecutionMode == ExecutionMode.DryRun ? "Dry Run Skipped" : "Deleted", Value = (result.Request.ExecutionMode == ExecutionMode.DryRun ? result.DryRunSkippedAccountCount : result.DeletedAccountCount).ToString() },
                new() { Label = "Partial", Value = partialTargetCount.ToString() },
                new() { Label = "Failed", Value = failedTargetCount.ToString() },
                new() { Label = "Skipped", Value = result.SkippedAccountCount.ToString() }
            },
            Targets = result.TargetResults.Select(target => new ActivityExecutionTargetNode
            {
                Identity = BuildCleanupTargetIdentity(target),
                SecondaryInfo = target.UserPrincipalName,
                StatusDisplay = ToStatusDisplay(target.Status),
                Summary = BuildCleanupTargetSummary(target),
                Properties = BuildCleanupTargetProperties(target),
                Steps = target.StepResults.Select(step => new ActivityExecutionStepNode
                {
                    StepName = step.StepName,
                    StatusDisplay = ToStatusDisplay(step),
                    Summary = step.Summary,
                    Details = step.Details
                }).ToList()
            }).ToList()
        };

        // RelatedUserCount is the deleted count, so a dry run reports whatever DeletedAccountCount
        // holds rather than the eligible count.
        return new ActivityEntry
        {
            ActivityType = ActivityType.Cleanup,
            Title = BuildCleanupTitle(result),
            Summary = BuildCleanupSummary(result),
            Details = BuildLegacyDetails(data, result.Request.RequestedBy, result.Request.RequestedAtUtc),
            PerformedBy = result.Request.RequestedBy,
            RelatedUserCount = result.DeletedAccountCount,
            ExecutionData = data
        };
    }

    /// <summary>
    /// Bulk runs get three leading metrics (Source, Attempt, Rows) ahead of the four count metrics,
    /// giving seven in all; other runs get just the four. The order here is the order shown in the
    /// legacy text.
    /// </summary>
    private static List<ActivityExecutionMetric> BuildTerminationMetrics(
        bool isBulkCsv,
        string bulkSourceLabel,
        string attemptLabel,
        int rowCount,
        int attemptedTargetCount,
        int successfulTargetCount,
        int partialTargetCount,
        int failedTargetCount)
    {
        var metrics = new List<ActivityExecutionMetric>();

        if (isBulkCsv)
        {
            metrics.Add(new ActivityExecutionMetric { Label = "Source", Value = bulkSourceLabel });
            metrics.Add(new ActivityExecutionMetric { Label = "Attempt", Value = attemptLabel });
            metrics.Add(new ActivityExecutionMetric { Label = "Rows", Value = rowCount.ToString() });
        }

        metrics.Add(new ActivityExecutionMetric { Label = "Targets", Value = attemptedTargetCount.ToString() });
        metrics.Add(new ActivityExecutionMetric { Label = "Succeeded", Value = successfulTargetCount.ToString() });
        metrics.Add(new ActivityExecutionMetric { Label = "Partial", Value = partialTargetCount.ToString() });
        metrics.Add(new ActivityExecutionMetric { Label = "Failed", Value = failedTargetCount.ToString() });

        return metrics;
    }

    /// <summary>
    /// A zero eligible count takes priority over mode and status. A preflight count means
    /// candidates were previewed but none stayed eligible; no preflight count means the scan found
    /// nothing. Otherwise the title branches on dry run, then on status.
    /// </summary>
    private static string BuildCleanupTitle(CleanupExecutionResult result)
    {
        if (result.EligibleAccountCount == 0)
        {
            return result.PreflightEligibleAccountCount.HasValue
                ? "cleanup skipped all previewed candidates"
                : "cleanup found no eligible accounts";
        }

        // Only live Success reports the deleted count; every other arm reports the eligible count.
        return result.Request.ExecutionMode == ExecutionMode.DryRun
            ? result.Status switch
            {
                ExecutionResultStatus.Success => $"cleanup dry run evaluated {result.EligibleAccountCount} eligible account(s)",
                ExecutionResultStatus.CompletedWithIssues => $"cleanup dry run partial failure for {result.EligibleAccountCount} eligible account(s)",
                _ => $"cleanup dry run failed for {result.EligibleAccountCount} eligible account(s)"
            }
            : result.Status switch
            {
                ExecutionResultStatus.Success => $"cleanup deleted {result.DeletedAccountCount} account(s)",
                ExecutionResultStatus.CompletedWithIssues => $"cleanup partial failure for {result.EligibleAccountCount} eligible account(s)",
                _ => $"cleanup failed for {result.EligibleAccountCount} eligible account(s)"
            };
    }

    /// <summary>
    /// Produces the long cleanup summary. Zero eligible accounts short-circuits to one of two fixed
    /// sentences, in the same way as the title. Dry runs are formatted inline, and live runs go to
    /// BuildLiveCleanupSummary with the counts already computed.
    /// </summary>
    private static string BuildCleanupSummary(CleanupExecutionResult result)
    {
        var partialTargetCount = result.TargetResults.Count(target => target.Status == ExecutionResultStatus.CompletedWithIssues);
        var failedTargetCount = result.TargetResults.Count(target => target.Status == ExecutionResultStatus.Failed);

        if (result.EligibleAccountCount == 0)
        {
            // In the previewed case the revalidated figure is the number of target results, for
            // example "previewed 4 eligible account(s), revalidated 3 confirmed candidate(s), and
            // skipped all candidates".
            return result.PreflightEligibleAccountCount.HasValue
                ? $"cleanup previewed {result.PreflightEligibleAccountCount.Value} eligible account(s), revalidated {result.TargetResults.Count} confirmed candidate(s), and skipped all candidates because none remained eligible for deletion."
                : $"cleanup scanned {result.ScannedAccountCount} disabled account(s) and found no eligible accounts.";
        }

        // The dry-run failure arm reports the completed count instead of the dry-run skipped
        // count.
        return result.Request.ExecutionMode == ExecutionMode.DryRun
            ? result.Status switch
            {
                ExecutionResultStatus.Success => $"cleanup dry run evaluated {result.EligibleAccountCount} eligible account(s). No directory writes were performed. Dry-run skipped deletes: {result.DryRunSkippedAccountCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}. Skipped: {result.SkippedAccountCount}.",
                ExecutionResultStatus.CompletedWithIssues => $"cleanup dry run partial failure. Dry-run skipped deletes: {result.DryRunSkippedAccountCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}. Skipped: {result.SkippedAccountCount}.",
                _ => $"cleanup dry run failed for {result.EligibleAccountCount} eligible account(s). Completed: {result.CompletedAccountCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}. Skipped: {result.SkippedAccountCount}."
            }
            : BuildLiveCleanupSummary(result, partialTargetCount, failedTargetCount);
    }

    /// <summary>
    /// Live runs only. When a preflight count exists, each status gets a sentence that opens with
    /// the preview prefix; otherwise it gets a standalone sentence.
    /// </summary>
    private static string BuildLiveCleanupSummary(CleanupExecutionResult result, int partialTargetCount, int failedTargetCount)
    {
        // The prefix ends in ", " so the arms below can continue it with "and deleted…", "and
        // completed…" or "and failed…". When there is no preflight count it is empty and unused.
        var previewPrefix = result.PreflightEligibleAccountCount.HasValue
            ? $"cleanup previewed {result.PreflightEligibleAccountCount.Value} eligible account(s), revalidated {result.TargetResults.Count} confirmed candidate(s), "
            : string.Empty;

        // Each guarded arm must come before the unguarded arm for the same status, because switch
        // arms are tried top to bottom; the final discard arms cover Failed and any other value.
        // Example: Success with a preflight count of 4, 3 target results and 3 deleted gives
        // "cleanup previewed 4 eligible account(s), revalidated 3 confirmed candidate(s), and
        // deleted 3 account(s)", followed by the counts.
        return result.Status switch
        {
            ExecutionResultStatus.Success when result.PreflightEligibleAccountCount.HasValue =>
                $"{previewPrefix}and deleted {result.DeletedAccountCount} account(s). Partial failure: {partialTargetCount}. Failed: {failedTargetCount}. Skipped: {result.SkippedAccountCount}.",
            ExecutionResultStatus.Success =>
                $"cleanup deleted {result.DeletedAccountCount} eligible account(s). Succeeded: {result.DeletedAccountCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}. Skipped: {result.SkippedAccountCount}.",
            ExecutionResultStatus.CompletedWithIssues when result.PreflightEligibleAccountCount.HasValue =>
                $"{previewPrefix}and completed with partial failure. Deleted/completed: {result.CompletedAccountCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}. Skipped: {result.SkippedAccountCount}.",
            ExecutionResultStatus.CompletedWithIssues =>
                $"cleanup partial failure. Completed: {result.CompletedAccountCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}. Skipped: {result.SkippedAccountCount}.",
            _ when result.PreflightEligibleAccountCount.HasValue =>
                $"{previewPrefix}and failed for {result.EligibleAccountCount} eligible account(s). Deleted: {result.DeletedAccountCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}. Skipped: {result.SkippedAccountCount}.",
            _ =>
                $"cleanup failed for {result.EligibleAccountCount} eligible account(s). Succeeded: {result.DeletedAccountCount}. Partial failure: {partialTargetCount}. Failed: {failedTargetCount}. Skipped: {result.SkippedAccountCount}."
        };
    }

    /// <summary>
    /// UPN and DN are added only when they are non-blank, so a target can end up with zero, one or
    /// two properties. Termination targets already show display name and username in their
    /// Identity.
    /// </summary>
    private static List<ActivityExecutionProperty> BuildTerminationTargetProperties(TerminationTargetResult target)
    {
        var properties = new List<ActivityExecutionProperty>();

        if (!string.IsNullOrWhiteSpace(target.Target.UserPrincipalName))
            properties.Add(new ActivityExecutionProperty { Label = "UPN", Value = target.Target.UserPrincipalName });

        if (!string.IsNullOrWhiteSpace(target.Target.DistinguishedName))
            properties.Add(new ActivityExecutionProperty { Label = "DN", Value = target.Target.DistinguishedName });

        return properties;
    }

    /// <summary>
    /// Picks the most readable identity available. Display name and username together give "Name
    /// (user)". A username alone is paired with the distinguished name, for example "user1 (CN=…)".
    /// Otherwise the bare distinguished name is returned, which may itself be blank.
    /// </summary>
    private static string BuildCleanupTargetIdentity(CleanupTargetResult target)
    {
        if (!string.IsNullOrWhiteSpace(target.DisplayName) && !string.IsNullOrWhiteSpace(target.Username))
            return $"{target.DisplayName} ({target.Username})";
        if (!string.IsNullOrWhiteSpace(target.Username))
            return $"{target.Username} ({target.DistinguishedName})";
        return target.DistinguishedName;
    }

    /// <summary>
    /// The expiration timestamp is formatted as stored, with a literal " UTC" suffix appended; no
    /// time-zone conversion is done here.
    /// </summary>
    private static List<ActivityExecutionProperty> BuildCleanupTargetProperties(CleanupTargetResult target)
    {
        var properties = new List<ActivityExecutionProperty>();

        if (!string.IsNullOrWhiteSpace(target.UserPrincipalName))
            properties.Add(new ActivityExecutionProperty { Label = "UPN", Value = target.UserPrincipalName });

        if (target.AccountExpirationDateUtc.HasValue)
        {
            properties.Add(new ActivityExecutionProperty
            {
                Label = "Account Expiration (UTC)",
                Value = target.AccountExpirationDateUtc.Value.ToString("yyyy-MM-dd HH:mm:ss 'UTC'")
            });
        }

        return properties;
    }

    /// <summary>
    /// The three counts split every step into exactly one bucket. A successful step counts as
    /// dry-run skipped or succeeded depending on its flag, and any unsuccessful step counts as
    /// failed whatever its dry-run flag.
    /// </summary>
    private static string BuildTerminationTargetSummary(TerminationTargetResult target)
    {
        var succeeded = target.StepResults.Count(step => step.IsSuccess && !step.IsDryRunSkipped);
        var skipped = target.StepResults.Count(step => step.IsSuccess && step.IsDryRunSkipped);
        var failed = target.StepResults.Count(step => !step.IsSuccess);

        return $"Succeeded: {succeeded}. Dry Run Skipped: {skipped}. Failed: {failed}.";
    }

    /// <summary>
    /// Same three-way split of steps as termination, prefixed by the target's eligibility as Yes or
    /// No.
    /// </summary>
    private static string BuildCleanupTargetSummary(CleanupTargetResult target)
    {
        var succeeded = target.StepResults.Count(step => step.IsSuccess && !step.IsDryRunSkipped);
        var skipped = target.StepResults.Count(step => step.IsSuccess && step.IsDryRunSkipped);
        var failed = target.StepResults.Count(step => !step.IsSuccess);

        return $"Eligible: {(target.IsEligible ? "Yes" : "No")}. Succeeded: {succeeded}. Dry Run Skipped: {skipped}. Failed: {failed}.";
    }

    /// <summary>
    /// Flattens the structured data into a multi-line text block joined with the platform newline.
    /// The block holds a fixed eight-line header, then one line per metric, a blank line, a
    /// "Targets:" heading, and an indented block per target.
    /// </summary>
    private static string BuildLegacyDetails(ActivityExecutionData data, string requestedBy, DateTimeOffset requestedAtUtc)
    {
        // The first line reads "Termination Execution", "Bulk CSV Termination Execution" or
        // "Cleanup Execution" depending on Kind. The requested time uses the value's own clock
        // time followed by a literal UTC suffix.
        var lines = new List<string>
        {
            data.Kind + " Execution",
            "Status: " + data.StatusDisplay,
            "Profile: " + ValueOrDefault(data.ProfileName, "N/A"),
            "Execution Type: " + data.ExecutionMode,
            "Mode: " + ValueOrDefault(data.OperationMode, "N/A"),
            "Requested By: " + requestedBy,
            $"Requested At (UTC): {requestedAtUtc:yyyy-MM-dd HH:mm:ss 'UTC'}",
            "Summary: " + data.OverallSummary
        };

        foreach (var metric in data.Metrics)
            lines.Add(metric.Label + ": " + metric.Value);

        // The blank line separates the header and metrics from the target list.
        lines.Add(string.Empty);
        lines.Add("Targets:");

        // With no targets the list is closed with "- None" and the method returns early, so no
        // trailing blank line is added.
        if (data.Targets.Count == 0)
        {
            lines.Add("- None");
            return string.Join(Environment.NewLine, lines);
        }

        // Each target line shows its status upper-cased in brackets, for example "[PARTIAL
        // FAILURE] Name (user)". Properties are indented two spaces and step lines four spaces
        // under their step heading.
        foreach (var target in data.Targets)
        {
            lines.Add("[" + target.StatusDisplay.ToUpperInvariant() + "] " + target.Identity);

            foreach (var property in target.Properties)
                lines.Add("  " + property.Label + ": " + property.Value);

            foreach (var step in target.Steps)
            {
                lines.Add("  [" + step.StatusDisplay.ToUpperInvariant() + "] " + step.StepName);
                lines.Add("    Summary: " + step.Summary);
                // The Details line is written only when a step has non-blank details; the Summary
                // line is always written, even when empty.
                if (!string.IsNullOrWhiteSpace(step.Details))
                    lines.Add("    Details: " + step.Details);
            }

            // A blank line after each target separates consecutive targets, and it also leaves a
            // trailing blank line at the end of the text.
            lines.Add(string.Empty);
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Maps run and target statuses to labels. Any value other than Success or CompletedWithIssues,
    /// Failed included, is shown as "Failed".
    /// </summary>
    private static string ToStatusDisplay(ExecutionResultStatus status)
    {
        return status switch
        {
            ExecutionResultStatus.Success => "Success",
            ExecutionResultStatus.CompletedWithIssues => "Partial Failure",
            _ => "Failed"
        };
    }

    /// <summary>
    /// The dry-run flag is checked first, so a dry-run skipped step is labelled "Dry Run" even when
    /// IsSuccess is false, while BuildTerminationTargetSummary counts such a step as failed.
    /// </summary>
    private static string ToStatusDisplay(TerminationStepResult step)
    {
        return step.IsDryRunSkipped
            ? "Dry Run"
            : step.IsSuccess
                ? "Success"
                : "Failed";
    }

    /// <summary>
    /// Same precedence as the termination step overload, with the dry-run flag checked before
    /// success.
    /// </summary>
    private static string ToStatusDisplay(CleanupStepResult step)
    {
        return step.IsDryRunSkipped
            ? "Dry Run"
            : step.IsSuccess
                ? "Success"
                : "Failed";
    }

    /// <summary>
    /// Treats whitespace-only strings as missing, so "   " gets the fallback just like null or
    /// empty.
    /// </summary>
    private static string ValueOrDefault(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value;
}
