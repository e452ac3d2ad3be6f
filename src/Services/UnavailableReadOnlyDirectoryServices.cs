/*
 * Null-object versions of the cleanup and read-only directory services that answer without
 * contacting any directory. Each method returns an already completed task, ignores its
 * cancellation token and never reports progress. Lookups return empty lists or null, previews
 * carry only the request, and execution reports one failed deletion step.
 */
using ADTermPro.Models;

namespace ADTermPro.Services;

public sealed class UnavailableCleanupExecutionService : ICleanupExecutionService
{
    public Task<CleanupPreflightResult> PreviewAsync(
        CleanupRequest request,
        IProgress<ExecutionProgressUpdate> progress = null,
        CancellationToken ct = default)
    {
        // Only Request is set; every other field keeps the default of CleanupPreflightResult.
        var result = new CleanupPreflightResult
        {
            Request = request
        };
        return Task.FromResult(result);
    }

    public Task<CleanupExecutionResult> ExecuteAsync(
        CleanupRequest request,
        IProgress<ExecutionProgressUpdate> progress = null,
        CancellationToken ct = default)
    {
        // There is always exactly one target, however many the request names, marked eligible with
        // a failed "Delete Account" step, so callers reading step results see a failure rather
        // than an empty success.
        var result = new CleanupExecutionResult
        {
            Request = request,
            TargetResults =
            [
                new CleanupTargetResult
                {
                    IsEligible = true,
                    StepResults =
                    [
                        new CleanupStepResult
                        {
                            StepName = "Delete Account",
                            IsSuccess = false,
                            Summary = "Cleanup execution is unavailable.",
                            Details = "Directory-backed cleanup services are not initialized."
                        }
                    ]
                }
            ]
        };
        return Task.FromResult(result);
    }
}

public sealed class UnavailableReadOnlyDirectoryUserSearchService : IReadOnlyDirectoryUserSearchService
{
    public Task<IReadOnlyList<DirectoryUserSearchResult>> SearchUsersAsync(
        string query,
        CancellationToken ct = default)
    {
        // An empty array rather than null, so callers can enumerate the result without a null
        // check.
        return Task.FromResult<IReadOnlyList<DirectoryUserSearchResult>>(Array.Empty<DirectoryUserSearchResult>());
    }

    public Task<DirectoryUserSearchResult> FindUserByPrincipalNameAsync(
        string userPrincipalName,
        CancellationToken ct = default)
    {
        // Always completes with null, so callers must handle a null user.
        return Task.FromResult<DirectoryUserSearchResult>(null);
    }
}

public sealed class UnavailableReadOnlyDirectoryOuService : IReadOnlyDirectoryOuService
{
    public Task<IReadOnlyList<OrganizationalUnitNode>> GetRootNodesAsync(
        CancellationToken ct = default)
    {
        return Task.FromResult<IReadOnlyList<OrganizationalUnitNode>>(Array.Empty<OrganizationalUnitNode>());
    }

    public Task<IReadOnlyList<OrganizationalUnitNode>> GetChildrenAsync(
        string parentDn,
        CancellationToken ct = default)
    {
        // parentDn is ignored; every parent has no children.
        return Task.FromResult<IReadOnlyList<OrganizationalUnitNode>>(Array.Empty<OrganizationalUnitNode>());
    }
}

public sealed class UnavailableReadOnlyDirectoryGroupLookupService : IReadOnlyDirectoryGroupLookupService
{
    public Task<IReadOnlyList<DirectoryGroupSearchResult>> SearchGroupsAsync(
        string query,
        CancellationToken ct = default)
    {
        // The query is ignored and nothing is ever found.
        return Task.FromResult<IReadOnlyList<DirectoryGroupSearchResult>>(Array.Empty<DirectoryGroupSearchResult>());
    }
}

public sealed class UnavailableReadOnlyDirectoryAttributeLookupService : IReadOnlyDirectoryAttributeLookupService
{
    public Task<IReadOnlyList<DirectoryAttributeDefinition>> SearchAttributesAsync(
        string query,
        CancellationToken ct = default)
    {
        // The query is ignored and nothing is ever found.
        return Task.FromResult<IReadOnlyList<DirectoryAttributeDefinition>>(Array.Empty<DirectoryAttributeDefinition>());
    }
}
