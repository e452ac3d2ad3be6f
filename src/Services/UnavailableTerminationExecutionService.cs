/*
 * Returns a termination result without contacting any directory. For each target it builds one
 * failed step result per step name: a single delete step for immediate deletion, or eight steps
 * otherwise. The result comes back as an already completed task. Progress and cancellation are
 * never used, and a null request throws ArgumentNullException before any work.
 */
using ADTermPro.Models;

namespace ADTermPro.Services;

public sealed class UnavailableTerminationExecutionService : ITerminationExecutionService
{
    public Task<TerminationExecutionResult> ExecuteAsync(TerminationRequest request, IProgress<ExecutionProgressUpdate>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        string[] stepNames = request.Mode == TerminationMode.DeleteImmediately
            ? ["Delete Account"]
            : ["Disable Account", "Set Account Expiration", "Move Account", "Update Description", "Update Job Title", "Clear Manager", "Group Handling", "Attribute Handling"];

        // Each target receives its own new list of step results, all marked unsuccessful with the
        // same summary and details.
        List<TerminationTargetResult> targetResults = request.Targets
            .Select(target => new TerminationTargetResult
            {
                Target = target,
                StepResults = stepNames.Select(stepName => new TerminationStepResult
                {
                    StepName = stepName,
                    IsSuccess = false,
                    Summary = "Termination execution is unavailable.",
                    Details = "Directory-backed termination services are not initialized."
                }).ToList()
            })
            .ToList();

        return Task.FromResult(new TerminationExecutionResult
        {
            Request = request,
            TargetResults = targetResults
        });
    }
}
