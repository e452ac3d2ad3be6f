/*
 * Opens LDAP connections to a domain under the running Windows account and runs searches over
 * them: a root DSE probe to test connectivity, listings of organizational units and containers,
 * prefix lookups of schema attributes, and prefix lookups of groups. LdapDirectoryContext holds
 * the connection options and builds a new connection for each operation. Both lookup services bind
 * a fresh connection per search, escape the user's text with EscapeFilterValue, and send through
 * SendSearchRequest so that a size-capped search still yields its first matches. Each lookup first
 * tries an optional DirectoryPreloadCache keyed by the trimmed query, and stores what a live
 * search maps back into it. Failures mostly become empty results; PingAsync turns them into a
 * failure result instead, and group lookups let them fault the returned task.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ADTermPro.Models;

namespace ADTermPro.Services;

/// <summary>
/// Connections are not pooled: each operation creates its own, and the callers shown dispose it
/// with using when they finish.
/// </summary>
public sealed class LdapDirectoryContext
{
    public LdapDirectoryContext(DirectoryConnectionOptions options)
    {
        // A null argument falls back to a default options instance, so ConnectionOptions is never
        // null; if those defaults lack a domain FQDN, the error appears at the first connection
        // attempt, not here.
        ConnectionOptions = options ?? new DirectoryConnectionOptions();
    }

    public DirectoryConnectionOptions ConnectionOptions { get; }

    /// <summary>
    /// Hands back a connection already bound with the current credentials; the caller owns it and
    /// must dispose it. A failed bind surfaces as an exception from this call.
    /// </summary>
    public System.DirectoryServices.Protocols.LdapConnection CreateBoundConnection()
    {
        var connection = CreateConnection();
        connection.Bind();
        return connection;
    }

    /// <summary>
    /// Binds, then reads the root DSE (empty DN, base scope) and throws the response away; the
    /// check is only whether the bind and the round trip both succeed.
    /// </summary>
    public async Task<DirectoryOperationResult> PingAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        try
        {
            // The bind is synchronous, so the token is honoured only around the search request,
            // not while binding.
            using var connection = CreateConnection();
            connection.Bind();
            var request = new System.DirectoryServices.Protocols.SearchRequest(
                distinguishedName: string.Empty,
                ldapFilter: "(objectClass=*)",
                searchScope: System.DirectoryServices.Protocols.SearchScope.Base,
                attributeList: ["defaultNamingContext"]);
            _ = (System.DirectoryServices.Protocols.SearchResponse)await SendRequestAsync(connection, request, ct).ConfigureAwait(false);
            return DirectoryOperationResult.Success("Connected");
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that callers see cancellation as cancellation rather than as a failed
            // connection result.
            throw;
        }
        catch (Exception ex)
        {
            StartupTrace.Write(ex.ToString());
            // LDAP errors get the numeric code and the server text appended, with "-" when the
            // server text is blank, e.g. "message (ErrorCode=n; ServerErrorMessage=-)"; any other
            // exception keeps its plain message.
            var message = ex is System.DirectoryServices.Protocols.LdapException le
                ? $"{le.Message} (ErrorCode={le.ErrorCode}; ServerErrorMessage={(string.IsNullOrWhiteSpace(le.ServerErrorMessage) ? "-" : le.ServerErrorMessage.Trim())})"
                : ex.Message;
            return DirectoryOperationResult.Failure("DirectoryConnectionFailed", message);
        }
    }

    /// <summary>
    /// Subtree scope includes the base object itself, so baseDn appears in the result when it is an
    /// OU or a container.
    /// </summary>
    public IReadOnlyList<(string DistinguishedName, string DisplayName, bool IsNamedContainer)> SearchSubtreeContainers(
        string baseDn,
        CancellationToken ct)
    {
        return SearchContainers(baseDn, System.DirectoryServices.Protocols.SearchScope.Subtree, ct);
    }

    /// <summary>
    /// Direct children only; a sizeLimit of 0 or less leaves the request without a client-side cap.
    /// </summary>
    public IReadOnlyList<(string DistinguishedName, string DisplayName, bool IsNamedContainer)> SearchOneLevelContainers(
        string baseDn,
        CancellationToken ct,
        int sizeLimit = 0)
    {
        return SearchContainers(baseDn, System.DirectoryServices.Protocols.SearchScope.OneLevel, ct, sizeLimit);
    }

    /// <summary>
    /// Asks for at most one child, so any single entry is enough to show the node as expandable. A
    /// failed search also returns an empty list, so errors read as "no children".
    /// </summary>
    public bool HasChildContainers(string distinguishedName, CancellationToken ct)
    {
        try
        {
            return SearchOneLevelContainers(distinguishedName, ct, sizeLimit: 1).Count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Shared by both scopes. A blank baseDn, any exception (cancellation included, because the
    /// catch is bare) yields an empty list rather than an error.
    /// </summary>
    private IReadOnlyList<(string DistinguishedName, string DisplayName, bool IsNamedContainer)> SearchContainers(
        string baseDn,
        System.DirectoryServices.Protocols.SearchScope scope,
        CancellationToken ct,
        int sizeLimit = 0)
    {
        if (string.IsNullOrWhiteSpace(baseDn))
        {
            return Array.Empty<(string DistinguishedName, string DisplayName, bool IsNamedContainer)>();
        }

        try
        {
            ct.ThrowIfCancellationRequested();
            using var connection = CreateBoundConnection();
            var request = new System.DirectoryServices.Protocols.SearchRequest(
                baseDn,
                "(|(objectClass=organizationalUnit)(objectClass=container))",
                scope,
                "distinguishedName",
                "ou",
                "name",
                "objectClass");
            // Only a positive limit is written to the request; SendSearchRequest turns the
            // size-limit error it provokes into the capped first matches.
            if (sizeLimit > 0)
            {
                request.SizeLimit = sizeLimit;
            }

            // The send is synchronous, so the token is checked only before it and between entries
            // afterwards.
            var response = SendSearchRequest(connection, request);

            var containers = new List<(string, string, bool)>();
            foreach (System.DirectoryServices.Protocols.SearchResultEntry entry in response.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Entries without a usable DN are skipped, since the DN is what identifies the
                // node.
                var distinguishedName = entry.DistinguishedName?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(distinguishedName))
                {
                    continue;
                }

                // The label falls back from ou to name to the full DN; e.g.
                // OU=Sales,DC=corp,DC=local with ou=Sales shows "Sales", and an entry lacking both
                // attributes shows its DN.
                var displayName = ReadAttributeValue(entry.Attributes, "ou");
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    displayName = ReadAttributeValue(entry.Attributes, "name");
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    displayName = distinguishedName;
                }
                // Flags entries whose objectClass values include "container", separating plain
                // containers from organizational units.
                var isNamedContainer = HasObjectClass(entry.Attributes, "container");

                containers.Add((distinguishedName, displayName, isNamedContainer));
            }

            return containers;
        }
        catch
        {
            return Array.Empty<(string DistinguishedName, string DisplayName, bool IsNamedContainer)>();
        }
    }

    /// <summary>
    /// Returns the first value trimmed, or an empty string when the attribute is missing or has no
    /// values.
    /// </summary>
    private static string ReadAttributeValue(System.DirectoryServices.Protocols.SearchResultAttributeCollection attributes, string attributeName)
    {
        if (!attributes.Contains(attributeName))
        {
            return string.Empty;
        }

        var attribute = attributes[attributeName];
        if (attribute is null || attribute.Count == 0)
        {
            return string.Empty;
        }

        return attribute[0]?.ToString()?.Trim() ?? string.Empty;
    }

    // A search capped by its SizeLimit is answered with the first matches and the SizeLimitExceeded
    // result code, which SendRequest throws; those first matches are the search's result.
    public static System.DirectoryServices.Protocols.SearchResponse SendSearchRequest(
        System.DirectoryServices.Protocols.LdapConnection connection,
        System.DirectoryServices.Protocols.SearchRequest request)
    {
        // Any other DirectoryOperationException, and any LdapException, still propagates to the
        // caller.
        try
        {
            return (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(request);
        }
        catch (System.DirectoryServices.Protocols.DirectoryOperationException ex)
            when (ex.Response is System.DirectoryServices.Protocols.SearchResponse { ResultCode: System.DirectoryServices.Protocols.ResultCode.SizeLimitExceeded } firstMatches)
        {
            return firstMatches;
        }
    }

    /// <summary>
    /// Escapes the filter metacharacters so user text is matched literally inside a filter; null or
    /// empty gives an empty string. Example: "a*(b)" becomes "a\2a\28b\29".
    /// </summary>
    public static string EscapeFilterValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Backslash is replaced first; done later, it would re-escape the backslashes just added,
        // turning "\2a" into "\5c2a".
        return value
            .Replace("\\", "\\5c", StringComparison.Ordinal)
            .Replace("*", "\\2a", StringComparison.Ordinal)
            .Replace("(", "\\28", StringComparison.Ordinal)
            .Replace(")", "\\29", StringComparison.Ordinal)
            .Replace("\0", "\\00", StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks every value of the multi-valued objectClass attribute, trimmed and compared
    /// case-insensitively.
    /// </summary>
    private static bool HasObjectClass(
        System.DirectoryServices.Protocols.SearchResultAttributeCollection attributes,
        string objectClass)
    {
        if (!attributes.Contains("objectClass"))
        {
            return false;
        }

        var attribute = attributes["objectClass"];
        if (attribute is null)
        {
            return false;
        }

        foreach (var value in attribute)
        {
            if (string.Equals(value?.ToString()?.Trim(), objectClass, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The port is an explicit positive Port, otherwise 636 with LDAPS or 389 without; e.g.
    /// UseLdaps true and Port 0 gives 636, while Port 3269 gives 3269 either way. A blank
    /// DomainFqdn throws before anything is built.
    /// </summary>
    private System.DirectoryServices.Protocols.LdapConnection CreateConnection()
    {
        var server = ConnectionOptions.DomainFqdn?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(server))
        {
            throw new InvalidOperationException("Domain FQDN is required for LDAP connection.");
        }

        var port = ConnectionOptions.Port > 0
            ? ConnectionOptions.Port
            : ConnectionOptions.UseLdaps ? 636 : 389;
        // A timeout of zero or less falls back to 10 seconds.
        var timeoutSeconds = ConnectionOptions.ConnectTimeoutSeconds > 0 ? ConnectionOptions.ConnectTimeoutSeconds : 10;

        var identifier = new System.DirectoryServices.Protocols.LdapDirectoryIdentifier(server, port, fullyQualifiedDnsHostName: false, connectionless: false);
        // Negotiate with DefaultNetworkCredentials binds as the account the process runs under; no
        // user name or password is ever supplied.
        var connection = new System.DirectoryServices.Protocols.LdapConnection(identifier)
        {
            Timeout = TimeSpan.FromSeconds(timeoutSeconds),
            AuthType = System.DirectoryServices.Protocols.AuthType.Negotiate,
            Credential = CredentialCache.DefaultNetworkCredentials
        };

        connection.SessionOptions.ProtocolVersion = 3;
        // SSL follows UseLdaps even when an explicit Port is set, so the port must match the
        // chosen transport.
        connection.SessionOptions.SecureSocketLayer = ConnectionOptions.UseLdaps;
        return connection;
    }

    private static Task<System.DirectoryServices.Protocols.DirectoryResponse> SendRequestAsync(
        System.DirectoryServices.Protocols.LdapConnection connection,
        System.DirectoryServices.Protocols.DirectoryRequest request,
        CancellationToken ct)
    {
        return SendRequestCoreAsync(connection, request, ct);
    }

    /// <summary>
    /// SendRequest blocks, so it runs on a thread-pool thread. The token is checked before, at the
    /// start of, and after the call; a request already on the wire is not aborted, and cancellation
    /// arriving afterwards discards its response by throwing.
    /// </summary>
    private static async Task<System.DirectoryServices.Protocols.DirectoryResponse> SendRequestCoreAsync(
        System.DirectoryServices.Protocols.LdapConnection connection,
        System.DirectoryServices.Protocols.DirectoryRequest request,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var response = await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            return connection.SendRequest(request);
        }, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return response;
    }
}

/// <summary>
/// Offers schema attributes whose LDAP or admin display name starts with the query, dropping
/// defunct, system-only and excluded ones.
/// </summary>
public sealed class LdapReadOnlyDirectoryAttributeLookupService : IReadOnlyDirectoryAttributeLookupService
{
    /// <summary>
    /// Names never offered as results, matched case-insensitively against lDAPDisplayName.
    /// </summary>
    private static readonly HashSet<string> ExcludedAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "whenCreated",
        "whenChanged",
        "uSNChanged",
        "uSNCreated",
        "lastLogon",
        "lastLogonTimestamp",
        "badPwdCount",
        "badPasswordTime",
        "logonCount",
        "pwdLastSet",
        "nTSecurityDescriptor",
        "instanceType",
        "adminCount",
        "primaryGroupID",
        "objectGUID",
        "objectSid",
        "distinguishedName",
        "objectClass",
        "cn",
        "name",
        "sAMAccountName",
        "userAccountControl",
        "unicodePwd"
    };

    private readonly LdapDirectoryContext _directoryContext;
    /// <summary>
    /// Optional; when null, every search goes to the directory.
    /// </summary>
    private readonly DirectoryPreloadCache? _preloadCache;

    public LdapReadOnlyDirectoryAttributeLookupService(
        LdapDirectoryContext directoryContext,
        DirectoryPreloadCache? preloadCache = null)
    {
        _directoryContext = directoryContext;
        _preloadCache = preloadCache;
    }

    /// <summary>
    /// A blank query returns an empty list at once, and a cache hit returns synchronously; only a
    /// miss starts a background search.
    /// </summary>
    public Task<IReadOnlyList<DirectoryAttributeDefinition>> SearchAttributesAsync(
        string query,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var term = query?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(term))
        {
            return Task.FromResult<IReadOnlyList<DirectoryAttributeDefinition>>(Array.Empty<DirectoryAttributeDefinition>());
        }

        if (_preloadCache?.TryGetAttributeSearchResults(term, out var cached) == true)
        {
            return Task.FromResult<IReadOnlyList<DirectoryAttributeDefinition>>(cached);
        }

        // If the token is already cancelled, the task is cancelled before it starts. Once it runs,
        // any exception, cancellation included, yields an empty list that is not cached.
        return Task.Run<IReadOnlyList<DirectoryAttributeDefinition>>(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                using var connection = _directoryContext.CreateBoundConnection();
                var schemaNamingContext = ReadSchemaNamingContext(connection);
                if (string.IsNullOrWhiteSpace(schemaNamingContext))
                {
                    return Array.Empty<DirectoryAttributeDefinition>();
                }

                // The cap of 50 applies to raw schema entries before exclusions and
                // de-duplication, so fewer than 50 definitions may come back.
                var request = new System.DirectoryServices.Protocols.SearchRequest(
                    schemaNamingContext,
                    BuildFilter(term),
                    System.DirectoryServices.Protocols.SearchScope.Subtree,
                    "lDAPDisplayName",
                    "adminDisplayName",
                    "isDefunct",
                    "systemOnly")
                {
                    SizeLimit = 50
                };

                var response = LdapDirectoryContext.SendSearchRequest(connection, request);
                // Maps each entry, drops unusable ones, keeps the first definition per attribute
                // name case-insensitively, then sorts by display name and then by attribute name.
                var results = response.Entries
                    .Cast<System.DirectoryServices.Protocols.SearchResultEntry>()
                    .Select(MapDefinition)
                    .Where(definition => definition is not null)
                    .Cast<DirectoryAttributeDefinition>()
                    .DistinctBy(definition => definition.AttributeName, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(definition => definition.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(definition => definition.AttributeName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Only live results are cached, including an empty list from a search that found
                // nothing usable.
                _preloadCache?.SetAttributeSearchResults(term, results);
                return results;
            }
            catch
            {
                return Array.Empty<DirectoryAttributeDefinition>();
            }
        }, ct);
    }

    /// <summary>
    /// Reads schemaNamingContext from the root DSE unless it is cached. An empty value read from an
    /// entry lacking the attribute is still passed to the cache; no entry at all returns empty
    /// without caching.
    /// </summary>
    private string ReadSchemaNamingContext(System.DirectoryServices.Protocols.LdapConnection connection)
    {
        if (_preloadCache?.TryGetSchemaNamingContext(out var cached) == true)
        {
            return cached;
        }

        var request = new System.DirectoryServices.Protocols.SearchRequest(
            distinguishedName: string.Empty,
            ldapFilter: "(objectClass=*)",
            searchScope: System.DirectoryServices.Protocols.SearchScope.Base,
            attributeList: ["schemaNamingContext"]);

        var response = (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(request);
        if (response.Entries.Count == 0)
        {
            return string.Empty;
        }

        var value = ReadAttribute(response.Entries[0], "schemaNamingContext");
        _preloadCache?.SetSchemaNamingContext(value);
        return value;
    }

    /// <summary>
    /// Prefix match on either name among attributeSchema objects; e.g. "mail" gives
    /// (&amp;(objectClass=attributeSchema)(|(lDAPDisplayName=mail*)(adminDisplayName=mail*))).
    /// </summary>
    private static string BuildFilter(string query)
    {
        var escaped = LdapDirectoryContext.EscapeFilterValue(query);
        return $"(&(objectClass=attributeSchema)(|(lDAPDisplayName={escaped}*)(adminDisplayName={escaped}*)))";
    }

    /// <summary>
    /// Returns null for entries without an LDAP name or failing IsUsableAttribute; a blank
    /// adminDisplayName is replaced by a label built from the LDAP name.
    /// </summary>
    private static DirectoryAttributeDefinition? MapDefinition(System.DirectoryServices.Protocols.SearchResultEntry entry)
    {
        var attributeName = ReadAttribute(entry, "lDAPDisplayName");
        if (string.IsNullOrWhiteSpace(attributeName) || !IsUsableAttribute(entry, attributeName))
        {
            return null;
        }

        var displayName = ReadAttribute(entry, "adminDisplayName");
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = HumanizeAttributeName(attributeName);
        }

        return new DirectoryAttributeDefinition
        {
            DisplayName = displayName.Trim(),
            AttributeName = attributeName.Trim()
        };
    }

    private static bool IsUsableAttribute(System.DirectoryServices.Protocols.SearchResultEntry entry, string ldapName)
    {
        if (ExcludedAttributes.Contains(ldapName))
        {
            return false;
        }

        if (ReadBooleanAttribute(entry, "isDefunct"))
        {
            return false;
        }

        if (ReadBooleanAttribute(entry, "systemOnly"))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only "TRUE", "true" or "1" count as true; a missing attribute or any other value is false.
    /// </summary>
    private static bool ReadBooleanAttribute(System.DirectoryServices.Protocols.SearchResultEntry entry, string attributeName)
    {
        var value = ReadAttribute(entry, attributeName);
        return value == "TRUE" || value == "true" || value == "1";
    }

    private static string ReadAttribute(System.DirectoryServices.Protocols.SearchResultEntry entry, string attributeName)
    {
        if (!entry.Attributes.Contains(attributeName))
        {
            return string.Empty;
        }

        var attribute = entry.Attributes[attributeName];
        if (attribute is null || attribute.Count == 0)
        {
            return string.Empty;
        }

        return attribute[0]?.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Splits on hyphens and lower-to-upper case changes, then title-cases the lowered text.
    /// Example: "employeeID" becomes "employee ID", then "employee id", then "Employee Id", so
    /// acronyms lose their capitals.
    /// </summary>
    private static string HumanizeAttributeName(string ldapName)
    {
        if (string.IsNullOrWhiteSpace(ldapName))
        {
            return string.Empty;
        }

        var text = ldapName.Replace("-", " ", StringComparison.Ordinal);
        text = System.Text.RegularExpressions.Regex.Replace(text, "([a-z0-9])([A-Z])", "$1 $2");
        text = System.Text.RegularExpressions.Regex.Replace(text, "\\s+", " ").Trim();
        return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
    }
}

/// <summary>
/// Finds groups under the configured BaseDn whose name, sAMAccountName or displayName starts with
/// the query.
/// </summary>
public sealed class LdapReadOnlyDirectoryGroupLookupService : IReadOnlyDirectoryGroupLookupService
{
    private readonly LdapDirectoryContext _directoryContext;
    private readonly DirectoryPreloadCache? _preloadCache;

    public LdapReadOnlyDirectoryGroupLookupService(
        LdapDirectoryContext directoryContext,
        DirectoryPreloadCache? preloadCache = null)
    {
        _directoryContext = directoryContext;
        _preloadCache = preloadCache;
    }

    /// <summary>
    /// Both BaseDn and the trimmed query must be non-blank. The cache key is the term alone,
    /// without the BaseDn.
    /// </summary>
    public Task<IReadOnlyList<DirectoryGroupSearchResult>> SearchGroupsAsync(
        string query,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var baseDn = _directoryContext.ConnectionOptions.BaseDn?.Trim() ?? string.Empty;
        var term = query?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(baseDn) || string.IsNullOrWhiteSpace(term))
        {
            return Task.FromResult<IReadOnlyList<DirectoryGroupSearchResult>>(
                Array.Empty<DirectoryGroupSearchResult>());
        }

        if (_preloadCache?.TryGetGroupSearchResults(term, out var cached) == true)
        {
            return Task.FromResult<IReadOnlyList<DirectoryGroupSearchResult>>(cached);
        }

        // There is no catch here: bind or search errors, and cancellation, fault or cancel the
        // returned task instead of yielding an empty list.
        return Task.Run<IReadOnlyList<DirectoryGroupSearchResult>>(() =>
        {
            ct.ThrowIfCancellationRequested();
            using var connection = _directoryContext.CreateBoundConnection();
            var escapedQuery = LdapDirectoryContext.EscapeFilterValue(term);
            // Example: "fin" gives
            // (&(objectClass=group)(|(name=fin*)(sAMAccountName=fin*)(displayName=fin*))).
            var filter = $"(&(objectClass=group)(|(name={escapedQuery}*)(sAMAccountName={escapedQuery}*)(displayName={escapedQuery}*)))";
            // When more than 25 groups match, the first 25 come in the server's order and are only
            // then sorted, so they need not be the alphabetically first 25.
            var request = new System.DirectoryServices.Protocols.SearchRequest(
                baseDn,
                filter,
                System.DirectoryServices.Protocols.SearchScope.Subtree,
                "distinguishedName",
                "name",
                "displayName",
                "sAMAccountName",
                "cn")
            {
                SizeLimit = 25
            };

            var response = LdapDirectoryContext.SendSearchRequest(connection, request);
            var results = response.Entries
                .Cast<System.DirectoryServices.Protocols.SearchResultEntry>()
                .Select(MapGroupLookupResult)
                .Where(group => !string.IsNullOrWhiteSpace(group.DistinguishedName))
                .OrderBy(group => group.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(group => group.SamAccountName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Stores the sorted list under the trimmed term for later identical queries.
            _preloadCache?.SetGroupSearchResults(term, results);
            return results;
        }, ct);
    }

    /// <summary>
    /// Name falls back to cn, and DisplayName falls back to that name; the sAMAccountName and DN
    /// fields are empty when the attributes are absent.
    /// </summary>
    private static DirectoryGroupSearchResult MapGroupLookupResult(System.DirectoryServices.Protocols.SearchResultEntry entry)
    {
        var name = ReadSearchAttribute(entry, "name");
        if (string.IsNullOrWhiteSpace(name))
        {
            name = ReadSearchAttribute(entry, "cn");
        }

        var displayName = ReadSearchAttribute(entry, "displayName");
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = name;
        }

        return new DirectoryGroupSearchResult
        {
            Name = name,
            DisplayName = displayName,
            SamAccountName = ReadSearchAttribute(entry, "sAMAccountName"),
            DistinguishedName = ReadSearchAttribute(entry, "distinguishedName")
        };
    }

    /// <summary>
    /// First value trimmed; empty when the attribute is missing or has no values.
    /// </summary>
    private static string ReadSearchAttribute(System.DirectoryServices.Protocols.SearchResultEntry entry, string attributeName)
    {
        if (!entry.Attributes.Contains(attributeName) || entry.Attributes[attributeName].Count == 0)
        {
            return string.Empty;
        }

        return entry.Attributes[attributeName][0]?.ToString()?.Trim() ?? string.Empty;
    }
}
