/*
 * Maps the execution, termination and group handling mode enums to the labels shown in the
 * windows, such as Dry Run or Clear All Except. Any value without a case falls back to its enum
 * name, so a new member still shows something readable.
 */
namespace ADTermPro.Services;

public static class ExecutionModeExtensions
{
    public static string ToDisplayName(this Models.ExecutionMode mode)
    {
        return mode switch
        {
            Models.ExecutionMode.DryRun => "Dry Run",
            Models.ExecutionMode.Live => "Live",
            _ => mode.ToString()
        };
    }

    public static string ToDisplayName(this Models.TerminationMode mode)
    {
        return mode switch
        {
            Models.TerminationMode.DisableAndMove => "Disable and Move",
            Models.TerminationMode.DeleteImmediately => "Delete Immediately",
            _ => mode.ToString()
        };
    }

    public static string ToDisplayName(this Models.GroupHandlingMode mode)
    {
        return mode switch
        {
            Models.GroupHandlingMode.ClearNone => "Clear None",
            Models.GroupHandlingMode.ClearAll => "Clear All",
            Models.GroupHandlingMode.ClearAllExcept => "Clear All Except",
            Models.GroupHandlingMode.ClearOnly => "Clear Only",
            _ => mode.ToString()
        };
    }
}
