/*
 * Provides init-only containers for the structured result of a run. The top object holds status,
 * mode and summary text plus lists of metrics and target nodes, and each target node holds
 * label/value properties and step nodes. Strings default to empty and lists to new empty lists, so
 * the Has flags can count or test them directly unless a caller assigns null. ActivityEntry uses
 * StatusDisplay and OverallSummary from this object ahead of its own text.
 */
namespace ADTermPro.Models;

public sealed class ActivityExecutionData
{
    public string Kind { get; init; } = string.Empty;
    public string StatusDisplay { get; init; } = string.Empty;
    public string ExecutionMode { get; init; } = string.Empty;
    public string ProfileName { get; init; } = string.Empty;
    public string OperationMode { get; init; } = string.Empty;
    public string OverallSummary { get; init; } = string.Empty;
    public List<ActivityExecutionMetric> Metrics { get; init; } = new(); 
    public List<ActivityExecutionTargetNode> Targets { get; init; } = new();

    public bool HasTargets => Targets.Count > 0;
}

public sealed class ActivityExecutionMetric
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}

public sealed class ActivityExecutionTargetNode
{
    public string Identity { get; init; } = string.Empty;
    public string SecondaryInfo { get; init; } = string.Empty;
    public string StatusDisplay { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public List<ActivityExecutionProperty> Properties { get; init; } = new();
    public List<ActivityExecutionStepNode> Steps { get; init; } = new();

    public bool HasProperties => Properties.Count > 0;
}

public sealed class ActivityExecutionProperty
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}

public sealed class ActivityExecutionStepNode
{
    public string StepName { get; init; } = string.Empty;
    public string StatusDisplay { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;

    public bool HasDetails => !string.IsNullOrWhiteSpace(Details);
}
