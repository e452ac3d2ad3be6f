/*
 * Looks up user accounts under the configured base DN, either by prefix search across several name
 * attributes or by exact user principal name. Each lookup consults the preload cache first and
 * writes the directory's answer back to it. On a miss the LDAP query runs on a background task,
 * requests the same attribute set, and maps each entry through MapUserLookupResult. Any failure
 * returns an empty list or null instead of throwing. Results are ordered by display name, then
 * account name, ignoring case.
 */
using ADTermPro.Models;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ADTermPro.Services;

public sealed class LdapReadOnlyDirectoryUserSearchService : IReadOnlyDirectoryUserSearchService
{
    private readonly LdapDirectoryContext _directoryContext;
    private readonly DirectoryPreloadCache? _preloadCache;

    public LdapReadOnlyDirectoryUserSearchService(LdapDirectoryContext directoryContext, DirectoryPreloadCache? preloadCache = null)
    {
        _directoryContext = directoryContext;
        _preloadCache = preloadCache;
    }

    public Task<IReadOnlyList<DirectoryUserSearchResult>> SearchUsersAsync(string query, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var baseDn = _directoryContext.ConnectionOptions.BaseDn?.Trim() ?? string.Empty;
        var normalizedQuery = query?.Trim() ?? string.Empty;

        // A blank query or base DN returns an empty list without contacting the directory.
        if (string.IsNullOrWhiteSpace(baseDn) || string.IsNullOrWhiteSpace(normalizedQuery))
        {
            return Task.FromResult<IReadOnlyList<DirectoryUserSearchResult>>(System.Array.Empty<DirectoryUserSearchResult>());
        }

        // The null-conditional call yields bool?, so comparing with true treats a missing cache as
        // a miss.
        if (_preloadCache?.TryGetUserSearchResults(normalizedQuery, out var cachedResults) == true)
        {
            return Task.FromResult(cachedResults);
        }

        return Task.Run<IReadOnlyList<DirectoryUserSearchResult>>(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();

                using var connection = _directoryContext.CreateBoundConnection();
                // Escaping makes characters such as * ( ) in the user's text match literally
                // instead of altering the filter.
                var escapedQuery = LdapDirectoryContext.EscapeFilterValue(normalizedQuery);
                // Matches person/user entries where any of five naming attributes starts with the
                // text; for example "ann" matches displayName "Anna Lee" or sAMAccountName "annl".
                var filter = $"(&(objectCategory=person)(objectClass=user)(|" +
                             $"(displayName={escapedQuery}*)" +
                             $"(sAMAccountName={escapedQuery}*)" +
                             $"(givenName={escapedQuery}*)" +
                             $"(sn={escapedQuery}*)" +
                             $"(userPrincipalName={escapedQuery}*)))";

                // The server stops at 25 entries, and sorting happens afterwards. The list is
                // therefore whatever 25 the server returned, in alphabetical order, not the first
                // 25 alphabetically.
                var request = new SearchRequest(baseDn, filter, SearchScope.Subtree,
                    "distinguishedName", "displayName", "sAMAccountName", "userPrincipalName", "title", "givenName", "sn")
                {
                    SizeLimit = 25
                };

                var response = LdapDirectoryContext.SendSearchRequest(connection, request);
                // Entries without a distinguished name are dropped after mapping.
                var users = response.Entries
                    .Cast<SearchResultEntry>()
                    .Select(MapUserLookupResult)
                    .Where(user => !string.IsNullOrWhiteSpace(user.DistinguishedName))
                    .OrderBy(user => user.DisplayName, System.StringComparer.OrdinalIgnoreCase)
                    .ThenBy(user => user.SamAccountName, System.StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Cached under the trimmed query, empty result lists included.
                _preloadCache?.SetUserSearchResults(normalizedQuery, users);
                return users;
            }
            catch
            {
                return System.Array.Empty<DirectoryUserSearchResult>();
            }
        }, ct);
    }

    public Task<DirectoryUserSearchResult?> FindUserByPrincipalNameAsync(string userPrincipalName, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var baseDn = _directoryContext.ConnectionOptions.BaseDn?.Trim() ?? string.Empty;
        var normalizedUpn = userPrincipalName?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(baseDn) || string.IsNullOrWhiteSpace(normalizedUpn))
        {
            return Task.FromResult<DirectoryUserSearchResult?>(null);
        }

        if (_preloadCache?.TryGetUserByPrincipalName(normalizedUpn, out var cachedUser) == true)
        {
            return Task.FromResult(cachedUser);
        }

        return Task.Run<DirectoryUserSearchResult?>(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();

                using var connection = _directoryContext.CreateBoundConnection();
                var escapedUpn = LdapDirectoryContext.EscapeFilterValue(normalizedUpn);
                // Exact equality, no wildcard, unlike the prefix search.
                var filter = $"(&(objectCategory=person)(objectClass=user)(userPrincipalName={escapedUpn}))";
                // A limit of 2 is enough to reveal more than one match without fetching more.
                var request = new SearchRequest(baseDn, filter, SearchScope.Subtree,
                    "distinguishedName", "displayName", "sAMAccountName", "userPrincipalName", "title", "givenName", "sn")
                {
                    SizeLimit = 2
                };

                var response = (SearchResponse)connection.SendRequest(request);
                // The UPN is re-checked ignoring case; if two entries match, the one sorting first
                // by display name and then account name is returned.
                var user = response.Entries
                    .Cast<SearchResultEntry>()
                    .Select(MapUserLookupResult)
                    .Where(result => !string.IsNullOrWhiteSpace(result.DistinguishedName)
                        && string.Equals(result.UserPrincipalName, normalizedUpn, System.StringComparison.OrdinalIgnoreCase))
                    .OrderBy(result => result.DisplayName, System.StringComparer.OrdinalIgnoreCase)
                    .ThenBy(result => result.SamAccountName, System.StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();

                // Stored even when no user was found, so the not-found outcome is passed to the
                // cache as well.
                _preloadCache?.SetUserByPrincipalName(normalizedUpn, user);
                return user;
            }
            catch
            {
                return null;
            }
        }, ct);
    }

    /// <summary>
    /// The display name falls back from displayName to "givenName sn", then to sAMAccountName. For
    /// example, with no displayName, givenName "Ann" and an empty sn, the result is "Ann".
    /// </summary>
    private static DirectoryUserSearchResult MapUserLookupResult(SearchResultEntry entry)
    {
        var displayName = ReadSearchAttribute(entry, "displayName");
        var samAccountName = ReadSearchAttribute(entry, "sAMAccountName");
        var givenName = ReadSearchAttribute(entry, "givenName");
        var surname = ReadSearchAttribute(entry, "sn");

        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = string.Join(" ", new[] { givenName, surname }
                .Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
        }

        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = samAccountName;
        }

        return new DirectoryUserSearchResult
        {
            DistinguishedName = ReadSearchAttribute(entry, "distinguishedName"),
            DisplayName = displayName,
            SamAccountName = samAccountName,
            UserPrincipalName = ReadSearchAttribute(entry, "userPrincipalName"),
            JobTitle = ReadSearchAttribute(entry, "title")
        };
    }

    /// <summary>
    /// Returns the first value of the attribute, trimmed, or an empty string when the attribute is
    /// absent or has no values.
    /// </summary>
    private static string ReadSearchAttribute(SearchResultEntry entry, string attributeName)
    {
        if (!entry.Attributes.Contains(attributeName) || entry.Attributes[attributeName].Count == 0)
        {
            return string.Empty;
        }

        return entry.Attributes[attributeName][0]?.ToString()?.Trim() ?? string.Empty;
    }
}
