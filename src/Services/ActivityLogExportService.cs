/*
 * Writes activity entries to a file, picking JSON when the path ends in ".json" and CSV for any
 * other path. Null entries are dropped first, and the rest are sorted newest first by their UTC
 * timestamp. Both formats are written as UTF-8 with a byte-order mark, and any existing file at
 * the path is replaced.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ADTermPro.Models;

namespace ADTermPro.Services;

public static class ActivityLogExportService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static void Export(IEnumerable<ActivityEntry> entries, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // The list is built once so that both writers get the same filtered, sorted snapshot.
        var normalized = entries
            .Where(entry => entry is not null)
            .OrderByDescending(entry => entry.TimestampUtc)
            .ToList();

        // The extension check ignores case, so "log.JSON" is written as JSON, while "log.txt" or a
        // path with no extension is written as CSV.
        if (string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
        {
            ExportJson(normalized, path);
            return;
        }

        ExportCsv(normalized, path);
    }

    private static void ExportJson(IReadOnlyCollection<ActivityEntry> entries, string path)
    {
        var json = JsonSerializer.Serialize(entries, JsonOptions);
        File.WriteAllText(path, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    private static void ExportCsv(IReadOnlyCollection<ActivityEntry> entries, string path)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        writer.WriteLine("Timestamp,Action,Target,Status,Summary,Details,Performed By,Mode,Related User Count");

        foreach (var entry in entries)
        {
            // The field order here has to match the header line above. A null TerminationMode or
            // RelatedUserCount becomes an empty field, so every row keeps nine columns.
            writer.WriteLine(string.Join(",",
                EscapeCsv(entry.TimestampLocal.ToString("yyyy-MM-dd HH:mm:ss")),
                EscapeCsv(entry.ActionDisplay),
                EscapeCsv(entry.TargetDisplay),
                EscapeCsv(entry.StatusDisplay),
                EscapeCsv(entry.Summary),
                EscapeCsv(entry.Details),
                EscapeCsv(entry.PerformedByDisplay),
                EscapeCsv(entry.TerminationMode ?? string.Empty),
                EscapeCsv(entry.RelatedUserCount?.ToString() ?? string.Empty)));
        }
    }

    /// <summary>
    /// All CSV fields go through this one helper, so escaping stays the same for every column.
    /// </summary>
    private static string EscapeCsv(string? value)
    {
        return CsvValueSanitizer.Escape(value);
    }
}
