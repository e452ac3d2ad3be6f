/*
 * Plain data types for directory access: a domain profile with optional connection options,
 * connection state, an operation result with factory methods, user and group search rows,
 * attribute display and name pairs, and an OU tree node.
 */
namespace ADTermPro.Models;

public sealed class DomainProfile
{
    /// <summary>
    /// Defaults to a new GUID in "N" format (32 hex digits, no hyphens), so each instance gets its
    /// own id unless an initializer supplies one.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; init; } = string.Empty;
    public DirectoryConnectionOptions? DirectoryConnectionOptions { get; set; }
}

public sealed class DirectoryConnectionOptions
{
    public string DomainFqdn { get; init; } = string.Empty;
    public string BaseDn { get; init; } = string.Empty;
    public bool UseLdaps { get; init; } = true;
    public int Port { get; init; }
    public int ConnectTimeoutSeconds { get; init; }
}

public sealed class DirectoryConnectionState
{
    public bool IsEnabled { get; init; }
    public bool IsConnected { get; init; }
    /// <summary>
    /// A new state reads as not enabled, not connected and Disconnected until values are set.
    /// </summary>
    public DirectorySecurityMode SecurityMode { get; init; } = DirectorySecurityMode.Disconnected;
    public string? LastError { get; init; }
    public DateTimeOffset? LastAttemptUtc { get; init; }
}

public sealed class DirectoryOperationResult
{
    public bool IsSuccess { get; init; }
    public string ErrorCode { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Success leaves ErrorCode empty; Failure leaves IsSuccess at its default of false.
    /// </summary>
    public static DirectoryOperationResult Success(string message) => new() { IsSuccess = true, Message = message };

    public static DirectoryOperationResult Failure(string errorCode, string message) => new() { ErrorCode = errorCode, Message = message };
}

public sealed class DirectoryUserSearchResult
{
    public string DisplayName { get; init; } = string.Empty;
    public string SamAccountName { get; init; } = string.Empty;
    public string UserPrincipalName { get; init; } = string.Empty;
    public string DistinguishedName { get; init; } = string.Empty;
    public string JobTitle { get; init; } = string.Empty;
}

public sealed class DirectoryGroupSearchResult
{
    public string Name { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string SamAccountName { get; init; } = string.Empty;
    public string DistinguishedName { get; init; } = string.Empty;
}

public sealed class DirectoryAttributeDefinition
{
    public string DisplayName { get; init; } = string.Empty;
    public string AttributeName { get; init; } = string.Empty;
}

public sealed class OrganizationalUnitNode
{
    /// <summary>
    /// Name, DistinguishedName and the flags are fixed at construction, while Children is a mutable
    /// list filled afterwards. HasChildren is passed in rather than derived from Children, so it
    /// can be true while Children is still empty.
    /// </summary>
    public OrganizationalUnitNode(string name, string distinguishedName, bool isSelectable, bool hasChildren)
    {
        Name = name;
        DistinguishedName = distinguishedName;
        IsSelectable = isSelectable;
        HasChildren = hasChildren;
    }

    public string Name { get; }
    public string DistinguishedName { get; }
    public bool IsSelectable { get; }
    public bool HasChildren { get; }
    public List<OrganizationalUnitNode> Children { get; } = new();
}
