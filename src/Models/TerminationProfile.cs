/*
 * Stored termination profile with the same kinds of settings as TerminationConfig, under names
 * such as DisabledUsersOu, ManagedGroups and ManagedAttributes. The defaults match those of the
 * config.
 */
using System.Text.Json.Serialization;

namespace ADTermPro.Models;

public sealed class TerminationProfile
{
    public string ProfileId { get; set; } = string.Empty;
    public string ProfileName { get; set; } = string.Empty;
    public bool IsBuiltIn { get; set; }
    public TerminationMode TerminationMode { get; set; } = TerminationMode.DisableAndMove;
    public string DisabledUsersOu { get; set; } = string.Empty;
    public bool EnableDescriptionUpdate { get; set; } = true;
    public string DescriptionTemplate { get; set; } = "Delete {deleteDate}";
    public bool EnableJobTitleUpdate { get; set; }
    public string ReplacementJobTitle { get; set; } = string.Empty;
    public bool ClearManagerOnTermination { get; set; }
    public bool MakeAccountEligibleForCleanup { get; set; } = true;
    public GroupHandlingMode GroupHandlingMode { get; set; } = GroupHandlingMode.ClearNone;
    public List<string> ManagedGroups { get; set; } = new();
    public AttributeHandlingMode AttributeHandlingMode { get; set; } = AttributeHandlingMode.ClearNone;
    public List<string> ManagedAttributes { get; set; } = new();

    /// <summary>
    /// JsonIgnore keeps this computed label out of the serialized profile.
    /// </summary>
    [JsonIgnore]
    public string DisplayLabel => ProfileName;

    /// <summary>
    /// The two lists are copied so that editing a cloned profile's groups or attributes leaves the
    /// original unchanged; a null list becomes empty.
    /// </summary>
    public TerminationProfile Clone()
    {
        var clone = (TerminationProfile)MemberwiseClone();
        clone.ManagedGroups = ManagedGroups?.ToList() ?? new();
        clone.ManagedAttributes = ManagedAttributes?.ToList() ?? new();
        return clone;
    }
}
