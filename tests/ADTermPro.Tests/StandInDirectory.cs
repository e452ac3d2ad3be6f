/*
 * Manages directory objects under a per-instance OU for integration tests and reads them back. The
 * constructor opens an LDAPv3 connection with SSL and creates the root OU, named by a random tag.
 * CreateOu, CreateUser and CreateGroup send add requests. Read, ReadAll and Exists use base-scope
 * searches. Dispose deletes the tree and then closes the connection. The static ConnectAsync does
 * not use that connection: it rewrites the saved configuration to hold one profile for the test
 * domain and reinitializes the app's directory services.
 */
using System.DirectoryServices.Protocols;
using ADTermPro.Models;
using ADTermPro.Services;

namespace ADTermPro.Tests;

// A throwaway OU in the stand-in domain controller (stubs/active-directory/samba-dc.sh), with the
// users and groups a test creates in it; the whole OU is removed when the test ends.
public sealed class StandInDirectory : IDisposable
{
    public const string Host = "dc1.adterm.test";
    public const string BaseDn = "DC=adterm,DC=test";

    private readonly LdapConnection _connection;

    public StandInDirectory()
    {
        // Port 636, together with SecureSocketLayer below, makes this an LDAPS connection from the
        // first byte.
        _connection = new LdapConnection(new LdapDirectoryIdentifier(Host, 636)) { AuthType = AuthType.Anonymous };
        _connection.SessionOptions.ProtocolVersion = 3;
        _connection.SessionOptions.SecureSocketLayer = true;
        // "t" plus the first 8 hex digits of a new GUID, for example "t3f9a0c1d", gives each
        // instance its own OU name.
        Tag = "t" + Guid.NewGuid().ToString("N")[..8];
        // If this add fails, the constructor throws and no instance exists to be disposed.
        RootOu = CreateOu(Tag, BaseDn);
    }

    public string Tag { get; }
    public string RootOu { get; }

    public static async Task<DirectoryConnectionState> ConnectAsync(bool useLdaps, string host = Host)
    {
        var configuration = await AppServiceFactory.AppConfigurationService.LoadAsync();
        var profile = new DomainProfile
        {
            DisplayName = "Stand-in",
            DirectoryConnectionOptions = new DirectoryConnectionOptions
            {
                DomainFqdn = host, BaseDn = BaseDn, UseLdaps = useLdaps, Port = useLdaps ? 636 : 389, ConnectTimeoutSeconds = 5
            }
        };
        // Every other saved profile is replaced, leaving the test domain as the only and active
        // one.
        configuration.DomainProfiles = [profile];
        configuration.ActiveDomainProfileId = profile.Id;
        await AppServiceFactory.AppConfigurationService.SaveAsync(configuration);
        // The preload cache is cleared before reinitializing, so the new connection does not start
        // with entries gathered under the previous configuration.
        AppServiceFactory.PreloadCache.Clear();
        return await AppServiceFactory.ReinitializeDirectoryAsync();
    }

    public string CreateOu(string name, string parentDn)
    {
        // Names are inserted without escaping, so they must not contain characters that need
        // escaping in a DN, such as a comma.
        var dn = $"OU={name},{parentDn}";
        _connection.SendRequest(new AddRequest(dn, "organizationalUnit"));
        return dn;
    }

    public string CreateUser(string ouDn, string name, bool disabled = false, params (string Name, string Value)[] attributes)
    {
        var dn = $"CN={name},{ouDn}";
        var request = new AddRequest(dn, "user");
        request.Attributes.Add(new DirectoryAttribute("sAMAccountName", name));
        request.Attributes.Add(new DirectoryAttribute("userPrincipalName", $"{name}@adterm.test"));
        request.Attributes.Add(new DirectoryAttribute("displayName", $"{name} display"));
        // 544 and 546 differ only by the ACCOUNTDISABLE bit (2) of userAccountControl.
        request.Attributes.Add(new DirectoryAttribute("userAccountControl", disabled ? "546" : "544"));
        // Extra attributes are added after the defaults; repeating a default name puts a second
        // entry for it in the request.
        foreach (var (attributeName, value) in attributes)
        {
            request.Attributes.Add(new DirectoryAttribute(attributeName, value));
        }

        _connection.SendRequest(request);
        return dn;
    }

    public string CreateGroup(string ouDn, string name, params string[] memberDns)
    {
        var dn = $"CN={name},{ouDn}";
        var request = new AddRequest(dn, "group");
        request.Attributes.Add(new DirectoryAttribute("sAMAccountName", name));
        // The member attribute is only sent when there are members, because an add request cannot
        // carry an attribute with no values.
        if (memberDns.Length > 0)
        {
            request.Attributes.Add(new DirectoryAttribute("member", memberDns));
        }

        _connection.SendRequest(request);
        return dn;
    }

    public string? Read(string dn, string attribute) => ReadAll(dn, attribute)?.FirstOrDefault();

    public string[]? ReadAll(string dn, string attribute)
    {
        try
        {
            // A base-scope search with a filter that matches any object returns just the entry at
            // this DN.
            var response = (SearchResponse)_connection.SendRequest(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attribute));
            // An existing entry without the attribute gives an empty array, while a missing entry
            // gives null, so callers can tell the two apart.
            return response.Entries[0].Attributes.Contains(attribute)
                ? response.Entries[0].Attributes[attribute].GetValues(typeof(string)).Cast<string>().ToArray()
                : [];
        }
        catch (DirectoryOperationException ex) when (ex.Response.ResultCode == ResultCode.NoSuchObject)
        {
            return null;
        }
    }

    /// <summary>
    /// Any attribute would do here, since the result is null only when the object does not exist.
    /// </summary>
    public bool Exists(string dn) => ReadAll(dn, "distinguishedName") is not null;

    public void Dispose()
    {
        var request = new DeleteRequest(RootOu);
        // The tree-delete control removes the OU together with everything created under it in one
        // request.
        request.Controls.Add(new TreeDeleteControl());
        _connection.SendRequest(request);
        // If the delete throws, this line is not reached and the connection stays open.
        _connection.Dispose();
    }
}
