/*
 * Holds one logged activity and derives display text from it each time a property is read. Status
 * comes from structured execution data when it is present, then from a "Status:" line in Details,
 * then from keywords found in Title, Summary and Details. FormattedDetails regroups a "Targets:"
 * section into blocks ordered failed, partial, successful and other, and uppercases known section
 * headers. Nothing is cached, and all stored values are set at initialization only.
 */
using System;

namespace ADTermPro.Models;

public sealed class ActivityEntry
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Defaults to the moment of construction. TimestampLocal and the display strings convert this
    /// value to local time.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    public ActivityType ActivityType { get; init; } = ActivityType.Info;
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;
    public string PerformedBy { get; init; } = string.Empty;
    public int? RelatedUserCount { get; init; }
    /// <summary>
    /// TerminationMode and ExecutionData have no default and may be null; the derived properties
    /// check ExecutionData for null before using it.
    /// </summary>
    public string TerminationMode { get; init; }
    public ActivityExecutionData ExecutionData { get; init; }

    public DateTime TimestampLocal => TimestampUtc.ToLocalTime();
    public string ActivityTypeLabel => ActivityType.ToDisplayName();
    /// <summary>
    /// Prints an abbreviated month, the day without a leading zero, and a 12-hour clock with an
    /// AM/PM designator, using the current culture.
    /// </summary>
    public string TimestampDisplay => TimestampLocal.ToString("MMM d, yyyy h:mm tt");
    public string PerformedByDisplay => string.IsNullOrWhiteSpace(PerformedBy) ? "Unknown" : PerformedBy;
    public string ActionDisplay => ActivityTypeLabel;

    /// <summary>
    /// A count is shown only for Termination entries, for example 3 gives "3 user(s)". A Cleanup
    /// entry with a count shows a fixed label. A Cleanup entry without a count falls through to
    /// Title, then to the type label.
    /// </summary>
    public string TargetDisplay
    {
        get
        {
            if (RelatedUserCount.HasValue && ActivityType == ActivityType.Termination)
                return $"{RelatedUserCount.Value} user(s)";

            if (RelatedUserCount.HasValue && ActivityType == ActivityType.Cleanup)
                return "Cleanup OU";

            if (!string.IsNullOrWhiteSpace(Title)) return Title;
            return ActivityTypeLabel;
        }
    }

    /// <summary>
    /// Precedence is execution data, then Info, then an explicit status line, then keywords.
    /// "partial" and "issues" are tested before "failed", so a title such as "Termination failed
    /// with issues" yields "Partial Failure". Text with no keyword yields "Success".
    /// </summary>
    public string StatusDisplay
    {
        get
        {
            if (ExecutionData is not null && !string.IsNullOrWhiteSpace(ExecutionData.StatusDisplay))
                return ExecutionData.StatusDisplay;

            if (ActivityType == ActivityType.Info)
                return "Info";

            string explicitStatus = TryReadExplicitStatus(Details);
            if (!string.IsNullOrWhiteSpace(explicitStatus))
                return explicitStatus;

            string combined = string.Join(
                " ",
                new[] { Title, Summary, Details }.Where(value => !string.IsNullOrWhiteSpace(value)));
            if (combined.Contains("partial", StringComparison.OrdinalIgnoreCase) ||
                combined.Contains("issues", StringComparison.OrdinalIgnoreCase))
                return "Partial Failure";

            if (combined.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
                combined.Contains("failure", StringComparison.OrdinalIgnoreCase))
                return "Failed";

            return "Success";
        }
    }

    public string StatusBadgeText => $"Status: {StatusDisplay}";

    public string ListSummary => BuildListSummary();

    public bool HasStructuredExecution => ExecutionData is not null;

    public string FormattedDetails => BuildFormattedDetails();

    /// <summary>
    /// Only the first line that begins with "Status:" counts. If its value is blank, the result is
    /// null even when later lines hold a status. "Failure" becomes "Failed", and any other value is
    /// returned as written, so "Status: Partial Failure" gives "Partial Failure".
    /// </summary>
    private static string TryReadExplicitStatus(string details)
    {
        if (string.IsNullOrWhiteSpace(details))
            return null;

        foreach (string line in details.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
        {
            if (!line.StartsWith("Status:", StringComparison.OrdinalIgnoreCase))
                continue;

            string value = line["Status:".Length..].Trim();
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (value.Equals("Failure", StringComparison.OrdinalIgnoreCase))
                return "Failed";

            return value;
        }

        return null;
    }

    /// <summary>
    /// Prefers ListSummary and falls back to Details. Line breaks become spaces. Text longer than
    /// 120 characters is cut to 117 characters plus "...", so a 150-character value comes back as
    /// exactly 120 characters.
    /// </summary>
    public string DetailsPreview
    {
        get
        {
            string value = string.IsNullOrWhiteSpace(ListSummary) ? Details : ListSummary;
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            value = value.Replace(Environment.NewLine, " ");
            return value.Length > 120 ? value[..117] + "..." : value;
        }
    }

    /// <summary>
    /// A blank Summary falls back to the execution data's OverallSummary, or to an empty string.
    /// Non-Info entries keep the trimmed Summary. Info entries with a known title, matched exactly
    /// and case-sensitively, get a short fixed text; "Directory Connected" only shortens its
    /// prefix.
    /// </summary>
    private string BuildListSummary()
    {
        string basicSummary = Summary?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(basicSummary))
            return ExecutionData?.OverallSummary ?? string.Empty;

        if (ActivityType != ActivityType.Info)
            return basicSummary;

        return Title switch
        {
            "Directory Connected" => basicSummary.Replace("Directory connection established to ", "Connected to ", StringComparison.OrdinalIgnoreCase),
            "Directory Connection Failed" => "Directory connection failed.",
            "Shared License Loaded" => "Shared license loaded.",
            "Shared License Fallback" => "Shared license fallback to local machine.",
            "Shared License Validation Failed" => "Shared license validation failed.",
            _ => basicSummary
        };
    }

    /// <summary>
    /// The Contains test is a quick filter. Grouping needs a line that equals "Targets:" after
    /// trimming, so a line such as "Targets: 3" falls back to plain emphasis. Lines above the
    /// marker are kept as they are, and the marker line is replaced by "TARGETS".
    /// </summary>
    private string BuildFormattedDetails()
    {
        if (string.IsNullOrWhiteSpace(Details))
            return "No additional details.";

        if (!Details.Contains("Targets:", StringComparison.Ordinal))
            return EmphasizeSectionHeaders(Details);

        var lines = Details.Split(new[] { Environment.NewLine }, StringSplitOptions.None).ToList();
        int targetsIndex = lines.FindIndex(line => string.Equals(line.Trim(), "Targets:", StringComparison.Ordinal));
        if (targetsIndex < 0)
            return EmphasizeSectionHeaders(Details);

        var headerLines = lines.Take(targetsIndex).ToList();
        var targetLines = lines.Skip(targetsIndex + 1).ToList();
        var targetBlocks = SplitTargetBlocks(targetLines);
        if (targetBlocks.Count == 0)
            return EmphasizeSectionHeaders(Details);

        // The prefix tests ignore case. "[FAILED]", "[PARTIAL FAILURE]" and "[SUCCESS]" differ
        // right after the bracket, so a block can match at most one group.
        var failedBlocks = targetBlocks
            .Where(block => block.Header.StartsWith("[FAILED]", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var partialBlocks = targetBlocks
            .Where(block => block.Header.StartsWith("[PARTIAL FAILURE]", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var successfulBlocks = targetBlocks
            .Where(block => block.Header.StartsWith("[SUCCESS]", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Except uses record equality. Each block owns its own Body list, so only the same
        // instance compares equal, and blocks that look the same are both kept.
        var otherBlocks = targetBlocks
            .Except(failedBlocks)
            .Except(partialBlocks)
            .Except(successfulBlocks)
            .ToList();

        // The "TARGETS" heading is not in the emphasis set, so it stays as written. Empty groups
        // are left out entirely.
        var rebuilt = new List<string>(headerLines);
        rebuilt.Add(string.Empty);
        rebuilt.Add("TARGETS");

        AppendTargetSection(rebuilt, "FAILED TARGETS", failedBlocks);
        AppendTargetSection(rebuilt, "PARTIAL FAILURE TARGETS", partialBlocks);
        AppendTargetSection(rebuilt, "SUCCESSFUL TARGETS", successfulBlocks);
        AppendTargetSection(rebuilt, "OTHER TARGETS", otherBlocks);

        return EmphasizeSectionHeaders(string.Join(Environment.NewLine, rebuilt));
    }

    /// <summary>
    /// Adds a blank line and the group heading, then each block's header and body followed by a
    /// blank line. Because that blank line comes before the heading, EmphasizeSectionHeaders adds
    /// no second blank line.
    /// </summary>
    private static void AppendTargetSection(
        List<string> lines,
        string header,
        IReadOnlyList<ActivityTargetBlock> blocks)
    {
        if (blocks.Count == 0)
            return;

        lines.Add(string.Empty);
        lines.Add(header);
        foreach (var block in blocks)
        {
            lines.Add(block.Header);
            lines.AddRange(block.Body);
            lines.Add(string.Empty);
        }
    }

    /// <summary>
    /// Whitespace-only lines end a block. Runs of blank lines make no empty blocks, and the last
    /// block is flushed after the loop. For example, ["[FAILED] a", "err", "", "[SUCCESS] b"] gives
    /// two blocks with headers "[FAILED] a" and "[SUCCESS] b".
    /// </summary>
    private static List<ActivityTargetBlock> SplitTargetBlocks(IReadOnlyList<string> lines)
    {
        var blocks = new List<ActivityTargetBlock>();
        var current = new List<string>();

        foreach (string line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                if (current.Count > 0)
                {
                    blocks.Add(CreateTargetBlock(current));
                    current = new List<string>();
                }
                continue;
            }

            current.Add(line);
        }

        if (current.Count > 0)
            blocks.Add(CreateTargetBlock(current));

        return blocks;
    }

    /// <summary>
    /// Callers pass only non-empty lists, so index 0 always exists.
    /// </summary>
    private static ActivityTargetBlock CreateTargetBlock(IReadOnlyList<string> lines)
    {
        string header = lines[0];
        var body = lines.Skip(1).ToList();
        return new ActivityTargetBlock(header, body);
    }

    /// <summary>
    /// A line matches when it equals a listed header after trailing whitespace is trimmed, ignoring
    /// case; leading spaces prevent a match. A matched line is uppercased, so "removed:" becomes
    /// "REMOVED:". A blank line is inserted before it unless it is first or the previous output
    /// line is already blank. Other lines are kept raw, trailing spaces included.
    /// </summary>
    private static string EmphasizeSectionHeaders(string text)
    {
        var sourceLines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        var emphasized = new List<string>();
        var sectionHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Removed:",
            "Skipped:",
            "Failed:",
            "Targets:",
            "FAILED TARGETS",
            "PARTIAL FAILURE TARGETS",
            "SUCCESSFUL TARGETS",
            "OTHER TARGETS"
        };

        foreach (string rawLine in sourceLines)
        {
            string line = rawLine.TrimEnd();
            if (sectionHeaders.Contains(line))
            {
                if (emphasized.Count > 0 && !string.IsNullOrWhiteSpace(emphasized[^1]))
                    emphasized.Add(string.Empty);

                emphasized.Add(line.ToUpperInvariant());
            }
            else
            {
                emphasized.Add(rawLine);
            }
        }

        return string.Join(Environment.NewLine, emphasized);
    }

    private sealed record ActivityTargetBlock(string Header, IReadOnlyList<string> Body);
}
