/*
 * Describes an asynchronous cleanup service. Both operations take the same request, optional
 * progress reporting and a cancellation token. PreviewAsync yields a preflight result, and
 * ExecuteAsync yields an execution result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ADTermPro.Models;

namespace ADTermPro.Services
{
    public interface ICleanupExecutionService
    {
        Task<CleanupExecutionResult> ExecuteAsync(CleanupRequest request, IProgress<ExecutionProgressUpdate>? progress = null, CancellationToken ct = default);
        Task<CleanupPreflightResult> PreviewAsync(CleanupRequest request, IProgress<ExecutionProgressUpdate>? progress = null, CancellationToken ct = default);
    }
}
