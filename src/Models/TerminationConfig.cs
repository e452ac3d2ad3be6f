/*
 * Settings that drive termination and cleanup runs. Defaults are dry run, DisableAndMove, a
 * description update using the template "Delete {deleteDate}", a 30-day cleanup threshold,
 * eligibility for cleanup turned on, and no group or attribute clearing.
 */
namespace ADTermPro.Models;

public sealed class TerminationConfig
{
    public ExecutionMode ExecutionMode { get; set; } = ExecutionMode.DryRun;
    public TerminationMode DefaultTerminationMode { get; set; } = TerminationMode.DisableAndMove;
    public string DisabledOu { get; set; } = string.Empty;
    public string CleanupOu { get; set; } = string.Empty;
    public int CleanupThresholdDays { get; set; } = 30;
    public bool CleanupOnStartup { get; set; }
    public bool EnableDescriptionUpdate { get; set; } = true;
    public string DescriptionTemplate { get; set; } = "Delete {deleteDate}";
    public bool EnableJobTitleUpdate { get; set; }
    public string ReplacementJobTitle { get; set; } = string.Empty;
    public bool ClearManagerOnTermination { get; set; }
    public bool MakeAccountEligibleForCleanup { get; set; } = true;
    public GroupHandlingMode GroupHandlingMode { get; set; } = GroupHandlingMode.ClearNone;
    public List<string> ManagedGroupEntries { get; set; } = new();
    public AttributeHandlingMode AttributeHandlingMode { get; set; } = AttributeHandlingMode.ClearNone;
    public List<string> ManagedAttributeEntries { get; set; } = new();

    public static TerminationConfig CreateDefault() => new();

    /// <summary>
    /// MemberwiseClone alone would leave both lists shared with the original. They are copied so
    /// that edits to the clone's lists do not reach the source, and a null list becomes empty.
    /// </summary>
    public TerminationConfig Clone()
    {
        var clone = (TerminationConfig)MemberwiseClone();
        clone.ManagedGroupEntries = ManagedGroupEntries?.ToList() ?? new();
        clone.ManagedAttributeEntries = ManagedAttributeEntries?.ToList() ?? new();
        return clone;
    }
}
