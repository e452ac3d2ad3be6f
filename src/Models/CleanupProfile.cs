/*
 * Stored cleanup profile: a target OU and a day threshold that defaults to 30. DisplayLabel is
 * left out of JSON, and Clone is a shallow copy whose fields are all strings, bools or ints.
 */
using System.Text.Json.Serialization;

namespace ADTermPro.Models;

public sealed class CleanupProfile
{
    public string ProfileId { get; set; } = string.Empty;
    public string ProfileName { get; set; } = string.Empty;
    public bool IsBuiltIn { get; set; }
    public string CleanupOu { get; set; } = string.Empty;
    public int CleanupThresholdDays { get; set; } = 30;

    [JsonIgnore]
    public string DisplayLabel => ProfileName;

    public CleanupProfile Clone() => (CleanupProfile)MemberwiseClone();
}
