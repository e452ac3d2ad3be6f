/*
 * Defines three kinds of logged activity; ActivityEntry gives Info entries the status "Info"
 * without inspecting their text.
 */
namespace ADTermPro.Models
{
    public enum ActivityType
    {
        Termination,
        Cleanup,
        Info
    }
}
