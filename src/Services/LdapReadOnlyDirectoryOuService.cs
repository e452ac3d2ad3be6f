/*
 * Serves the directory's container tree one level at a time. It answers from the preload cache
 * when the cache holds a parent's children, and otherwise searches one level below that parent on
 * a background task. Root and child lookups share SearchOneLevel, which writes its sorted result
 * back into the cache. PreloadSubtreeAsync fills the cache from a single subtree search, one entry
 * for each parent it finds, and then marks the cache ready so later lookups for those parents skip
 * the directory.
 */
using ADTermPro.Models;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ADTermPro.Services;

public sealed class LdapReadOnlyDirectoryOuService : IReadOnlyDirectoryOuService
{
    private readonly LdapDirectoryContext _directoryContext;
    /// <summary>
    /// Optional; when null, every lookup queries the directory and PreloadSubtreeAsync returns 0
    /// without searching.
    /// </summary>
    private readonly DirectoryPreloadCache? _preloadCache;

    public LdapReadOnlyDirectoryOuService(LdapDirectoryContext directoryContext, DirectoryPreloadCache? preloadCache = null)
    {
        _directoryContext = directoryContext;
        _preloadCache = preloadCache;
    }

    public Task<IReadOnlyList<OrganizationalUnitNode>> GetRootNodesAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // The root level is the children of the configured base DN; a null or blank base DN yields
        // an empty list rather than an error.
        var baseDn = _directoryContext.ConnectionOptions.BaseDn?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(baseDn))
        {
            return Task.FromResult<IReadOnlyList<OrganizationalUnitNode>>(System.Array.Empty<OrganizationalUnitNode>());
        }

        if (_preloadCache is not null && _preloadCache.TryGetOuChildren(baseDn, out var cachedRootChildren))
        {
            return Task.FromResult(cachedRootChildren);
        }

        // On a cache miss the synchronous directory calls run on a thread-pool task so the caller
        // is not blocked.
        return Task.Run(() => SearchOneLevel(baseDn, ct), ct);
    }

    public Task<IReadOnlyList<OrganizationalUnitNode>> GetChildrenAsync(string parentDn, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(parentDn))
        {
            return Task.FromResult<IReadOnlyList<OrganizationalUnitNode>>(System.Array.Empty<OrganizationalUnitNode>());
        }

        // Trimmed so surrounding spaces do not produce a different cache key or search base than
        // the stored form.
        var normalizedParentDn = parentDn.Trim();
        if (_preloadCache is not null && _preloadCache.TryGetOuChildren(normalizedParentDn, out var cachedChildren))
        {
            return Task.FromResult(cachedChildren);
        }

        return Task.Run(() => SearchOneLevel(normalizedParentDn, ct), ct);
    }

    public Task<int> PreloadSubtreeAsync(CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            var baseDn = _directoryContext.ConnectionOptions.BaseDn?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(baseDn) || _preloadCache is null)
            {
                return 0;
            }

            var containers = _directoryContext.SearchSubtreeContainers(baseDn, ct);
            if (containers.Count == 0)
            {
                // An empty list is cached for the base so the root lookup still answers from the
                // cache instead of searching again.
                _preloadCache.SetOuChildren(baseDn, System.Array.Empty<OrganizationalUnitNode>());
                _preloadCache.SetOuCacheReady(true);
                return 0;
            }

            // Parent DNs that differ only in letter case land in the same group.
            var childrenByParent = new Dictionary<string, List<OrganizationalUnitNode>>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var (distinguishedName, name, _) in containers)
            {
                ct.ThrowIfCancellationRequested();

                // For example "OU=Sales,OU=Corp,DC=x" gives parent "OU=Corp,DC=x"; entries with no
                // derivable parent are skipped.
                var parentDn = GetParentDn(distinguishedName);
                if (string.IsNullOrWhiteSpace(parentDn))
                {
                    continue;
                }

                if (!childrenByParent.TryGetValue(parentDn, out var children))
                {
                    children = [];
                    childrenByParent[parentDn] = children;
                }

                // HasChildren starts false because not all parents are known yet; the second pass
                // sets it.
                children.Add(new OrganizationalUnitNode(name, distinguishedName, true, false));
            }

            foreach (var pair in childrenByParent)
            {
                // A node has children exactly when its own DN is a key in childrenByParent,
                // matched ignoring case; nodes are rebuilt with that flag and sorted by name.
                var orderedChildren = pair.Value
                    .Select(node => new OrganizationalUnitNode(node.Name, node.DistinguishedName, node.IsSelectable, childrenByParent.ContainsKey(node.DistinguishedName)))
                    .OrderBy(node => node.Name, System.StringComparer.OrdinalIgnoreCase)
                    .ToList();

                _preloadCache.SetOuChildren(pair.Key, orderedChildren);
            }

            if (!childrenByParent.ContainsKey(baseDn))
            {
                // A base with no child containers still gets an empty entry, so GetRootNodesAsync
                // answers from the cache.
                _preloadCache.SetOuChildren(baseDn, System.Array.Empty<OrganizationalUnitNode>());
            }

            _preloadCache.SetOuCacheReady(true);
            // Counts every container the subtree search returned, including any skipped for
            // lacking a parent.
            return containers.Count;
        }, ct);
    }

    /// <summary>
    /// Checks the cache again because another call may have filled it between the caller's check
    /// and this task running.
    /// </summary>
    private IReadOnlyList<OrganizationalUnitNode> SearchOneLevel(string baseDn, CancellationToken ct)
    {
        try
        {
            if (_preloadCache is not null && _preloadCache.TryGetOuChildren(baseDn, out var cachedChildren))
            {
                return cachedChildren;
            }

            var containers = _directoryContext.SearchOneLevelContainers(baseDn, ct, 0);
            var results = new List<OrganizationalUnitNode>();

            foreach (var (distinguishedName, name, _) in containers)
            {
                ct.ThrowIfCancellationRequested();
                results.Add(new OrganizationalUnitNode(
                    name,
                    distinguishedName,
                    true,
                    _directoryContext.HasChildContainers(distinguishedName, ct)));
            }

            var ordered = results.OrderBy(node => node.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
            _preloadCache?.SetOuChildren(baseDn, ordered);
            return ordered;
        }
        catch
        {
            return System.Array.Empty<OrganizationalUnitNode>();
        }
    }

    /// <summary>
    /// Returns everything after the first comma, trimmed; a DN with no comma or ending in a comma
    /// gives an empty string.
    /// </summary>
    private static string GetParentDn(string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return string.Empty;
        }

        var commaIndex = distinguishedName.IndexOf(',');
        if (commaIndex < 0 || commaIndex + 1 >= distinguishedName.Length)
        {
            return string.Empty;
        }

        return distinguishedName[(commaIndex + 1)..].Trim();
    }
}
