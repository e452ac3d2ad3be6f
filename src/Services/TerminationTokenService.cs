/*
 * Produces a termination date, today's local date with the time zeroed, and a delete date a set
 * number of days later, and writes both into text templates.
 */
namespace ADTermPro.Services;

public static class TerminationTokenService
{
    public static DateTime GetTerminationDate(DateTime? now = null)
    {
        return (now ?? DateTime.Now).Date;
    }

    public static DateTime GetDeleteDate(int cleanupThresholdDays, DateTime? now = null)
    {
        return GetTerminationDate(now).AddDays(Math.Max(0, cleanupThresholdDays));
    }

    /// <summary>
    /// Blank templates give an empty string. Tokens match ignoring case, a negative threshold
    /// counts as 0 so {deleteDate} equals {termDate}, and {date} is an alias of {termDate}.
    /// </summary>
    public static string ResolveTokens(string template, int cleanupThresholdDays, DateTime? now = null)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return string.Empty;
        }

        var termDate = GetTerminationDate(now);
        var deleteDate = GetDeleteDate(cleanupThresholdDays, now);

        return template
            .Replace("{deleteDate}", deleteDate.ToString("MM/dd/yyyy"), StringComparison.OrdinalIgnoreCase)
            .Replace("{termDate}", termDate.ToString("MM/dd/yyyy"), StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", termDate.ToString("MM/dd/yyyy"), StringComparison.OrdinalIgnoreCase);
    }
}
