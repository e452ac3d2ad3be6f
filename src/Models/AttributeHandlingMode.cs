/*
 * Chooses which attributes are cleared: none, all, all except a set, or only a set.
 */
namespace ADTermPro.Models
{
    public enum AttributeHandlingMode
    {
        ClearNone,
        ClearAll,
        ClearAllExcept,
        ClearOnly
    }
}
