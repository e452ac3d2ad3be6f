/*
 * Sets how an account is terminated: disabled and moved, or deleted at once.
 */
namespace ADTermPro.Models
{
    public enum TerminationMode
    {
        DisableAndMove,
        DeleteImmediately
    }
}
