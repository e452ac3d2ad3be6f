/*
 * Holds one process-wide flag saying whether termination configuration edits are unsaved; Clear
 * sets it to false.
 */
namespace ADTermPro.Services;

public static class TerminationConfigEditState
{
    public static bool HasUnsavedChanges { get; private set; }

    public static void SetHasUnsavedChanges(bool hasUnsavedChanges)
    {
        HasUnsavedChanges = hasUnsavedChanges;
    }

    public static void Clear()
    {
        HasUnsavedChanges = false;
    }
}
