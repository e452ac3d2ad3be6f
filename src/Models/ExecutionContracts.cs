/*
 * Holds enums for the directory connection security level, dry-run or live execution, and the
 * overall execution result.
 */
namespace ADTermPro.Models
{
    public enum DirectorySecurityMode
    {
        Disconnected,
        LdapReadOnly,
        LdapsFullAccess
    }

    public enum ExecutionMode
    {
        DryRun,
        Live
    }

    public enum ExecutionResultStatus
    {
        Success,
        CompletedWithIssues,
        Failed
    }
}
