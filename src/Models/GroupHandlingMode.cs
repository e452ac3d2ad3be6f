/*
 * Offers the same four clearing choices as the attribute modes, applied to groups.
 */
namespace ADTermPro.Models
{
    public enum GroupHandlingMode
    {
        ClearNone,
        ClearAll,
        ClearAllExcept,
        ClearOnly
    }
}
