using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ADTermPro.Models;

namespace ADTermPro.Services
{
    /// <summary>
    /// Read-only AD lookup surface for leaver targeting.
    /// Implementations must never perform write, delete, modify, or move actions.
    /// </summary>
    public interface IReadOnlyDirectoryUserSearchService
    {
        /// <summary>
        /// The nullable result allows for no match; SearchUsersAsync returns a list instead.
        /// </summary>
        Task<DirectoryUserSearchResult?> FindUserByPrincipalNameAsync(string userPrincipalName, CancellationToken ct = default);

        Task<IReadOnlyList<DirectoryUserSearchResult>> SearchUsersAsync(string query, CancellationToken ct = default);
    }
}
