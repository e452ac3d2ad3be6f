/*
 * Holds a preflight scan's outcome; the eligible count is always the length of the candidate list,
 * not a stored number.
 */
namespace ADTermPro.Models;

public sealed class CleanupPreflightResult
{
    public CleanupRequest Request { get; init; } = new();
    public int ScannedAccountCount { get; init; }
    public int EligibleAccountCount => EligibleCandidates.Count;
    public List<CleanupPreflightCandidate> EligibleCandidates { get; init; } = new();
}
