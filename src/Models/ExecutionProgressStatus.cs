/*
 * Labels progress updates by kind, including a separate tag for dry-run messages.
 */
namespace ADTermPro.Models
{
    public enum ExecutionProgressStatus
    {
        Info,
        Success,
        Warning,
        Error,
        DryRun
    }
}
