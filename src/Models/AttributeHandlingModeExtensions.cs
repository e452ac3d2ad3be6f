/*
 * Turns each attribute handling mode into a spaced label, for example ClearAllExcept into "Clear
 * All Except". Any unlisted value falls back to its ToString text.
 */
namespace ADTermPro.Models;

public static class AttributeHandlingModeExtensions
{
    public static string ToDisplayName(this AttributeHandlingMode mode)
    {
        return mode switch
        {
            AttributeHandlingMode.ClearNone => "Clear None",
            AttributeHandlingMode.ClearAll => "Clear All",
            AttributeHandlingMode.ClearAllExcept => "Clear All Except",
            AttributeHandlingMode.ClearOnly => "Clear Only",
            _ => mode.ToString()
        };
    }
}
