/*
 * Lists the answers to an unsaved-changes prompt: save, exit without saving, or cancel.
 */
namespace ADTermPro.Views
{
    public enum UnsavedChangesChoice
    {
        Save,
        ExitWithoutSaving,
        Cancel
    }
}
