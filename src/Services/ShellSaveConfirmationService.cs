/*
 * Passes a save confirmation message to any subscribers of Requested; with none, Show does
 * nothing.
 */
namespace ADTermPro.Services;

public static class ShellSaveConfirmationService
{
    public static event Action<string>? Requested;

    public static void Show(string message)
    {
        Requested?.Invoke(message);
    }
}
