/*
 * Data for a termination run: the request with its targets, a result per target built from named
 * steps, and run-level counts, status and summary text. Both target status and run status are
 * derived from the step success flags, with StepResultStatus.From as the shared rule that also
 * serves cleanup results.
 */
namespace ADTermPro.Models;

public sealed class TerminationRequest
{
    public ExecutionMode ExecutionMode { get; init; } = ExecutionMode.DryRun;
    public TerminationMode Mode { get; init; } = TerminationMode.DisableAndMove;
    public TerminationConfig Configuration { get; init; } = new();
    public List<TerminationTarget> Targets { get; init; } = new();
    public string SelectedProfileName { get; init; } = string.Empty;
    public string RequestedBy { get; init; } = string.Empty;
    public DateTimeOffset RequestedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class TerminationTarget
{
    public string DisplayName { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string UserPrincipalName { get; init; } = string.Empty;
    public string DistinguishedName { get; init; } = string.Empty;
    public string JobTitle { get; init; } = string.Empty;
}

public sealed class TerminationExecutionResult
{
    public TerminationRequest Request { get; init; } = new();
    public List<TerminationTargetResult> TargetResults { get; init; } = new();

    public int AttemptedTargetCount => TargetResults.Count;
    public int SuccessfulTargetCount => TargetResults.Count(target => target.Status == ExecutionResultStatus.Success);
    public int FailedTargetCount => TargetResults.Count(target => target.Status == ExecutionResultStatus.Failed);

    /// <summary>
    /// If every target succeeded the run is Success; if every target failed it is Failed; anything
    /// else is CompletedWithIssues. With zero targets, 0 equals 0 and the run reports Success. For
    /// example, 3 targets with 2 succeeded and 1 failed gives CompletedWithIssues.
    /// </summary>
    public ExecutionResultStatus Status
    {
        get
        {
            if (SuccessfulTargetCount == AttemptedTargetCount)
                return ExecutionResultStatus.Success;

            return FailedTargetCount == AttemptedTargetCount
                ? ExecutionResultStatus.Failed
                : ExecutionResultStatus.CompletedWithIssues;
        }
    }

    /// <summary>
    /// The partial-failure count is whatever is neither Success nor Failed. For example, 5
    /// attempted with 2 succeeded and 1 failed gives "Partial failure: 2". In DryRun mode the text
    /// starts with "Termination dry run".
    /// </summary>
    public string Summary
    {
        get
        {
            var mode = Request.ExecutionMode == ExecutionMode.DryRun ? "Termination dry run" : "Termination";
            return Status switch
            {
                ExecutionResultStatus.Success => $"{mode} succeeded for {SuccessfulTargetCount} of {AttemptedTargetCount} user(s).",
                ExecutionResultStatus.CompletedWithIssues => $"{mode} completed with issues. Succeeded: {SuccessfulTargetCount}. Partial failure: {AttemptedTargetCount - SuccessfulTargetCount - FailedTargetCount}. Failed: {FailedTargetCount}.",
                _ => $"{mode} failed for {FailedTargetCount} user(s)."
            };
        }
    }
}

public sealed class TerminationTargetResult
{
    public TerminationTarget Target { get; init; } = new();
    public List<TerminationStepResult> StepResults { get; init; } = new();

    public ExecutionResultStatus Status => StepResultStatus.From(StepResults.Select(step => step.IsSuccess));
    public bool IsSuccess => Status == ExecutionResultStatus.Success;
}

public sealed class TerminationStepResult
{
    public string StepName { get; init; } = string.Empty;
    public bool IsSuccess { get; init; }
    public bool IsDryRunSkipped { get; init; }
    public string Summary { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;
}

internal static class StepResultStatus
{
    /// <summary>
    /// Returns Success only when there is at least one step and all of them succeeded. A mix of
    /// successes and failures gives CompletedWithIssues, and no successes, including an empty list,
    /// gives Failed. So [true,false] gives CompletedWithIssues and [] gives Failed. Dry-run skip
    /// flags are not considered here.
    /// </summary>
    public static ExecutionResultStatus From(IEnumerable<bool> stepSuccesses)
    {
        // The input is materialized once because it is enumerated up to three times below.
        var steps = stepSuccesses.ToList();
        if (steps.Count > 0 && steps.All(success => success))
            return ExecutionResultStatus.Success;

        return steps.Any(success => success)
            ? ExecutionResultStatus.CompletedWithIssues
            : ExecutionResultStatus.Failed;
    }
}
