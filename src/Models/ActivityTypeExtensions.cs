/*
 * Maps each activity type to its label; a value outside the enum falls back to ToString, which
 * gives its number.
 */
namespace ADTermPro.Models;

public static class ActivityTypeExtensions
{
    public static string ToDisplayName(this ActivityType type)
    {
        return type switch
        {
            ActivityType.Termination => "Termination",
            ActivityType.Cleanup => "Cleanup",
            ActivityType.Info => "Info",
            _ => type.ToString()
        };
    }
}
