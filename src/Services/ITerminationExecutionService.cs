/*
 * Describes a service that runs a termination request asynchronously, with optional progress
 * reporting and cancellation, and returns its result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ADTermPro.Models;

namespace ADTermPro.Services
{
    public interface ITerminationExecutionService
    {
        Task<TerminationExecutionResult> ExecuteAsync(TerminationRequest request, IProgress<ExecutionProgressUpdate>? progress = null, CancellationToken ct = default);
    }
}
