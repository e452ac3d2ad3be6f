using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ADTermPro.Models;

namespace ADTermPro.Services
{
    /// <summary>
    /// Read-only AD lookup surface for the target OU browser on the DisableMove tab.
    /// Implementations must never perform move, write, or delete actions.
    /// </summary>
    public interface IReadOnlyDirectoryOuService
    {
        /// <summary>
        /// parentDn names a node from an earlier result, so the OU tree can be loaded one level at
        /// a time.
        /// </summary>
        Task<IReadOnlyList<OrganizationalUnitNode>> GetChildrenAsync(string parentDn, CancellationToken ct = default);

        Task<IReadOnlyList<OrganizationalUnitNode>> GetRootNodesAsync(CancellationToken ct = default);
    }
}
