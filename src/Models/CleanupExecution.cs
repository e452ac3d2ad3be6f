/*
 * Data carried into and out of an account cleanup run. It covers the request (mode, configuration,
 * profile name, requester, optional preflight counts and candidates), each account's result built
 * from named steps, and progress update records. A target's overall status comes from its steps'
 * success flags through StepResultStatus.From.
 */
namespace ADTermPro.Models;

public sealed class CleanupRequest
{
    public ExecutionMode ExecutionMode { get; init; } = ExecutionMode.DryRun;
    public TerminationConfig Configuration { get; init; } = new();
    public string SelectedProfileName { get; init; } = string.Empty;
    public string RequestedBy { get; init; } = string.Empty;
    public DateTimeOffset RequestedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Both counts are nullable, so null means no preflight count was supplied, as distinct from a
    /// count of zero.
    /// </summary>
    public int? PreflightScannedAccountCount { get; init; }
    public int? PreflightEligibleAccountCount { get; init; }
    public List<CleanupPreflightCandidate> PreflightCandidates { get; init; } = new();
}

public sealed class CleanupPreflightCandidate
{
    public string DisplayName { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string UserPrincipalName { get; init; } = string.Empty;
    public string DistinguishedName { get; init; } = string.Empty;
    public DateTime? AccountExpirationDateUtc { get; init; }
    public DateTime? EligibleOnUtc { get; init; }

    /// <summary>
    /// EligibleOnUtc is only mentioned when an expiration date exists. With both set, the text
    /// gives both dates as yyyy-MM-dd. With only EligibleOnUtc set, the result is still "No account
    /// expiration date.".
    /// </summary>
    public string EligibilityBasis => AccountExpirationDateUtc is { } expires
        ? EligibleOnUtc is { } eligibleOn
            ? $"Account expired {expires:yyyy-MM-dd} UTC; eligible for cleanup since {eligibleOn:yyyy-MM-dd} UTC."
            : $"Account expired {expires:yyyy-MM-dd} UTC."
        : "No account expiration date.";
}

public sealed class CleanupTargetResult
{
    public string DistinguishedName { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string UserPrincipalName { get; init; } = string.Empty;
    public DateTime? AccountExpirationDateUtc { get; init; }
    public bool IsEligible { get; init; }
    public List<CleanupStepResult> StepResults { get; init; } = new();

    /// <summary>
    /// An empty step list yields Failed, because StepResultStatus.From needs at least one step to
    /// report Success.
    /// </summary>
    public ExecutionResultStatus Status => StepResultStatus.From(StepResults.Select(step => step.IsSuccess));
    /// <summary>
    /// The step is matched by the exact name "Delete Account". An ineligible target never counts as
    /// deleted, and a dry-run-skipped delete is counted by WasDeleteSkippedDryRun instead.
    /// </summary>
    public bool WasDeleted => IsEligible && StepResults.Any(step => step.StepName == "Delete Account" && step.IsSuccess && !step.IsDryRunSkipped);
    public bool WasDeleteSkippedDryRun => IsEligible && StepResults.Any(step => step.StepName == "Delete Account" && step.IsDryRunSkipped);
}

public sealed class CleanupStepResult
{
    public string StepName { get; init; } = string.Empty;
    public bool IsSuccess { get; init; }
    public bool IsDryRunSkipped { get; init; }
    public string Summary { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;
}

public sealed class ExecutionProgressUpdate
{
    public DateTimeOffset TimestampUtc { get; init; }
    public string TargetLabel { get; init; } = string.Empty;
    public string StepName { get; init; } = string.Empty;
    public ExecutionProgressStatus Status { get; init; }
    public string Message { get; init; } = string.Empty;
}
