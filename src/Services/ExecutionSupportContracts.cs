using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ADTermPro.Models;

namespace ADTermPro.Services
{
    /// <summary>
    /// Read-only AD lookup surface for security group collection (attribute 'memberOf').
    /// Implementations must never perform write, delete, modify, or move actions.
    /// </summary>
    public interface IReadOnlyDirectoryGroupLookupService
    {
        /// <summary>
        /// The lookup can be cancelled through ct, and results come back as a read-only list.
        /// </summary>
        Task<IReadOnlyList<DirectoryGroupSearchResult>> SearchGroupsAsync(string query, CancellationToken ct = default);
    }

    /// <summary>
    /// Read-only AD lookup surface for mandatory/optional writable attributes.
    /// Implementations must never perform write, delete, modify, or move actions.
    /// </summary>
    public interface IReadOnlyDirectoryAttributeLookupService
    {
        /// <summary>
        /// The lookup can be cancelled through ct, and results come back as a read-only list.
        /// </summary>
        Task<IReadOnlyList<DirectoryAttributeDefinition>> SearchAttributesAsync(string query, CancellationToken ct = default);
    }
}
