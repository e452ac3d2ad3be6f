/*
 * Remembers which termination and cleanup profile is being edited, as process-wide names. Null and
 * whitespace-only names become an empty string.
 */
namespace ADTermPro.Services;

public static class ProfileEditorSelectionState
{
    public static string TerminationEditingProfileName { get; private set; } = string.Empty;

    public static string CleanupEditingProfileName { get; private set; } = string.Empty;

    public static void SetTerminationEditingProfileName(string? profileName)
    {
        // Trimming keeps " Default " and "Default" as the same stored name.
        TerminationEditingProfileName = profileName?.Trim() ?? string.Empty;
    }

    public static void SetCleanupEditingProfileName(string? profileName)
    {
        CleanupEditingProfileName = profileName?.Trim() ?? string.Empty;
    }
}
