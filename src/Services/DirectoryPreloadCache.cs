/*
 * Keeps in-memory copies of earlier directory lookups so callers can reuse them: OU children keyed
 * by parent DN, user, group and attribute search results keyed by normalized query text, users
 * keyed by principal name, and the schema naming context. Every store and read takes the same lock
 * and copies the objects on the way in and on the way out. As a result, callers never share
 * mutable instances with the cache or with each other. Setters ignore blank keys, and Clear
 * empties every store and resets the OU-ready flag.
 */
using ADTermPro.Models;

namespace ADTermPro.Services;

public sealed class DirectoryPreloadCache
{
    private readonly object _sync = new();
    /// <summary>
    /// Keys are trimmed DNs matched case-insensitively; values are deep copies that include each
    /// node's nested children.
    /// </summary>
    private readonly Dictionary<string, List<OrganizationalUnitNode>> _childrenByParentDn = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Query keys are already upper-cased by NormalizeLookupKey, so "Smith " and "smith" land on
    /// the same entry.
    /// </summary>
    private readonly Dictionary<string, List<DirectoryUserSearchResult>> _usersBySearchTerm = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A stored null value records a principal name that was looked up and had no user;
    /// TryGetUserByPrincipalName reports it as a hit.
    /// </summary>
    private readonly Dictionary<string, DirectoryUserSearchResult?> _usersByPrincipalName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<DirectoryGroupSearchResult>> _groupsBySearchTerm = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<DirectoryAttributeDefinition>> _attributesBySearchTerm = new(StringComparer.OrdinalIgnoreCase);
    private string? _schemaNamingContext;

    /// <summary>
    /// The cache never sets this to true itself; only SetOuCacheReady does, and Clear resets it to
    /// false.
    /// </summary>
    public bool IsOuCacheReady { get; private set; }

    public void SetOuChildren(
        string? parentDn,
        IEnumerable<OrganizationalUnitNode>? children)
    {
        // Only surrounding whitespace is removed here; case differences are handled by the
        // ignore-case comparer.
        var normalizedParentDn = parentDn?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedParentDn))
        {
            return;
        }

        // A null children sequence stores an empty list, which later reads report as a cached hit
        // with no nodes.
        var clonedChildren = children?
            .Select(CloneNode)
            .ToList() ?? [];

        lock (_sync)
        {
            _childrenByParentDn[normalizedParentDn] = clonedChildren;
        }
    }

    public bool TryGetOuChildren(
        string? parentDn,
        out IReadOnlyList<OrganizationalUnitNode> nodes)
    {
        var normalizedParentDn = parentDn?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedParentDn))
        {
            nodes = [];
            return false;
        }

        lock (_sync)
        {
            if (_childrenByParentDn.TryGetValue(normalizedParentDn, out var cachedChildren))
            {
                // Callers get fresh deep copies, so editing or re-parenting them leaves the cached
                // tree unchanged.
                nodes = cachedChildren.Select(CloneNode).ToList();
                return true;
            }
        }

        nodes = [];
        return false;
    }

    public void SetOuCacheReady(bool ready)
    {
        IsOuCacheReady = ready;
    }

    public bool TryGetUserSearchResults(
        string? query,
        out IReadOnlyList<DirectoryUserSearchResult> users)
    {
        // A blank query becomes the empty key, which the setter never stores, so it always misses.
        var normalizedQuery = NormalizeLookupKey(query);
        lock (_sync)
        {
            if (_usersBySearchTerm.TryGetValue(normalizedQuery, out var cachedUsers))
            {
                users = cachedUsers.Select(CloneUser).ToList();
                return true;
            }
        }

        users = [];
        return false;
    }

    public void SetUserSearchResults(
        string? query,
        IEnumerable<DirectoryUserSearchResult> users)
    {
        var normalizedQuery = NormalizeLookupKey(query);
        if (string.IsNullOrWhiteSpace(normalizedQuery))
        {
            return;
        }

        var clonedUsers = users.Select(CloneUser).ToList();

        lock (_sync)
        {
            _usersBySearchTerm[normalizedQuery] = clonedUsers;
            // Each result that has a principal name also seeds the principal-name index, so a
            // later TryGetUserByPrincipalName can hit without its own lookup; a newer search
            // overwrites the entry for the same name.
            foreach (var user in clonedUsers.Where(static user => !string.IsNullOrWhiteSpace(user.UserPrincipalName)))
            {
                _usersByPrincipalName[user.UserPrincipalName] = CloneUser(user);
            }
        }
    }

    public bool TryGetUserByPrincipalName(
        string? userPrincipalName,
        out DirectoryUserSearchResult? user)
    {
        var normalizedUpn = NormalizeLookupKey(userPrincipalName);
        lock (_sync)
        {
            if (_usersByPrincipalName.TryGetValue(normalizedUpn, out var cachedUser))
            {
                // A cached null still returns true with user set to null, meaning a known absence
                // rather than a miss.
                user = cachedUser is null ? null : CloneUser(cachedUser);
                return true;
            }
        }

        user = null;
        return false;
    }

    public void SetUserByPrincipalName(
        string? userPrincipalName,
        DirectoryUserSearchResult? user)
    {
        var normalizedUpn = NormalizeLookupKey(userPrincipalName);
        if (string.IsNullOrWhiteSpace(normalizedUpn))
        {
            return;
        }

        lock (_sync)
        {
            // Passing null records that this principal name has no user, so the caller can skip
            // repeating that lookup.
            _usersByPrincipalName[normalizedUpn] = user is null ? null : CloneUser(user);
        }
    }

    public bool TryGetGroupSearchResults(
        string? query,
        out IReadOnlyList<DirectoryGroupSearchResult> groups)
    {
        var normalizedQuery = NormalizeLookupKey(query);
        lock (_sync)
        {
            if (_groupsBySearchTerm.TryGetValue(normalizedQuery, out var cachedGroups))
            {
                groups = cachedGroups.Select(CloneGroup).ToList();
                return true;
            }
        }

        groups = [];
        return false;
    }

    public void SetGroupSearchResults(
        string? query,
        IEnumerable<DirectoryGroupSearchResult> groups)
    {
        var normalizedQuery = NormalizeLookupKey(query);
        if (string.IsNullOrWhiteSpace(normalizedQuery))
        {
            return;
        }

        lock (_sync)
        {
            // Replaces any earlier list stored for the same normalized query.
            _groupsBySearchTerm[normalizedQuery] = groups.Select(CloneGroup).ToList();
        }
    }

    public bool TryGetAttributeSearchResults(
        string? query,
        out IReadOnlyList<DirectoryAttributeDefinition> attributes)
    {
        var normalizedQuery = NormalizeLookupKey(query);
        lock (_sync)
        {
            if (_attributesBySearchTerm.TryGetValue(normalizedQuery, out var cachedAttributes))
            {
                attributes = cachedAttributes.Select(CloneAttribute).ToList();
                return true;
            }
        }

        attributes = [];
        return false;
    }

    public void SetAttributeSearchResults(
        string? query,
        IEnumerable<DirectoryAttributeDefinition> attributes)
    {
        var normalizedQuery = NormalizeLookupKey(query);
        if (string.IsNullOrWhiteSpace(normalizedQuery))
        {
            return;
        }

        lock (_sync)
        {
            _attributesBySearchTerm[normalizedQuery] = attributes.Select(CloneAttribute).ToList();
        }
    }

    public bool TryGetSchemaNamingContext(out string schemaNamingContext)
    {
        lock (_sync)
        {
            // Returns true only if SetSchemaNamingContext has stored a non-blank value since the
            // last Clear.
            schemaNamingContext = _schemaNamingContext ?? string.Empty;
            return !string.IsNullOrWhiteSpace(schemaNamingContext);
        }
    }

    public void SetSchemaNamingContext(string? schemaNamingContext)
    {
        // Blank input is ignored, so an existing naming context is never overwritten with empty
        // text.
        var normalizedContext = schemaNamingContext?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedContext))
        {
            return;
        }

        lock (_sync)
        {
            _schemaNamingContext = normalizedContext;
        }
    }

    /// <summary>
    /// Drops every cached entry and the naming context, then marks the OU cache not ready, all
    /// under the lock that reads and writes use.
    /// </summary>
    public void Clear()
    {
        lock (_sync)
        {
            _childrenByParentDn.Clear();
            _usersBySearchTerm.Clear();
            _usersByPrincipalName.Clear();
            _groupsBySearchTerm.Clear();
            _attributesBySearchTerm.Clear();
            _schemaNamingContext = null;
            IsOuCacheReady = false;
        }
    }

    /// <summary>
    /// Recurses through Children, so the whole subtree under source is duplicated rather than
    /// shared.
    /// </summary>
    private static OrganizationalUnitNode CloneNode(OrganizationalUnitNode source)
    {
        var clone = new OrganizationalUnitNode(
            source.Name,
            source.DistinguishedName,
            source.IsSelectable,
            source.HasChildren);

        foreach (var child in source.Children)
        {
            clone.Children.Add(CloneNode(child));
        }

        return clone;
    }

    /// <summary>
    /// Only these five properties are carried into the copy.
    /// </summary>
    private static DirectoryUserSearchResult CloneUser(DirectoryUserSearchResult source)
    {
        return new DirectoryUserSearchResult
        {
            DisplayName = source.DisplayName,
            SamAccountName = source.SamAccountName,
            UserPrincipalName = source.UserPrincipalName,
            DistinguishedName = source.DistinguishedName,
            JobTitle = source.JobTitle
        };
    }

    private static DirectoryGroupSearchResult CloneGroup(DirectoryGroupSearchResult source)
    {
        return new DirectoryGroupSearchResult
        {
            Name = source.Name,
            DisplayName = source.DisplayName,
            SamAccountName = source.SamAccountName,
            DistinguishedName = source.DistinguishedName
        };
    }

    private static DirectoryAttributeDefinition CloneAttribute(DirectoryAttributeDefinition source)
    {
        return new DirectoryAttributeDefinition
        {
            DisplayName = source.DisplayName,
            AttributeName = source.AttributeName
        };
    }

    private static string NormalizeLookupKey(string? value)
    {
        // Trims and upper-cases with the invariant culture; for example, "  jdoe@corp " becomes
        // "JDOE@CORP", and null becomes the empty string.
        return value?.Trim().ToUpperInvariant() ?? string.Empty;
    }
}
