/*
 * Reuses the cleanup profile-name dialog, retitled for termination profiles.
 */
namespace ADTermPro.Views;

public sealed class ProfileNameWindow : CleanupProfileNameWindow
{
    public ProfileNameWindow(string initialName)
        : base(initialName)
    {
        Title = "Termination Profile Name";
    }
}
