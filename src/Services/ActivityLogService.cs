using System.IO;
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ADTermPro.Models;

namespace ADTermPro.Services;

public static class ActivityLogService
{
    /// <summary>
    /// Stored on disk oldest first; Load returns newest first.
    /// </summary>
    private static readonly string LogPath = RuntimeDataPaths.File("activity-log.json");
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    public static string LogFilePath => LogPath;

    public static IReadOnlyList<ActivityEntry> Load()
    {
        // A missing file is treated as empty history and is not created here.
        if (!File.Exists(LogPath))
        {
            return LoadMissingLogEntries();
        }

        string raw;
        // Only non-IO read failures go to recovery; an IOException is not caught and reaches the
        // caller.
        try
        {
            raw = File.ReadAllText(LogPath);
        }
        catch (Exception ex) when (ex is not IOException)
        {
            return RecoverUnreadableLog(rawJson: null, ex);
        }

        // An empty or whitespace-only file counts as empty history and is not rewritten.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        List<ActivityEntry> entries;
        try
        {
            entries = JsonSerializer.Deserialize<List<ActivityEntry>>(raw, SerializerOptions) ?? [];
        }
        catch (Exception ex)
        {
            return RecoverUnreadableLog(raw, ex);
        }

        // Null elements, such as a JSON null inside the array, are dropped before pruning so later
        // steps can read TimestampUtc.
        entries = RemoveNullEntries(entries);
        entries = PruneEntries(entries);

        try
        {
            // Writing back persists the retention pruning, so expired entries leave the file the
            // next time the log is read.
            SaveAll(entries);
        }
        catch
        {
            // Do not fail normal page loading if we cannot update the visible log right now.
        }

        return entries.Where(entry => entry is not null).OrderByDescending(entry => entry.TimestampUtc).ToList();
    }

    public static void Append(ActivityEntry entry)
    {
        // Load has already pruned and returns newest first, so the list is put back in ascending
        // order before the new entry goes at the end.
        var entries = Load().OrderBy(entryItem => entryItem.TimestampUtc).ToList();
        entries.Add(entry);
        SaveAll(entries);
    }

    public static void Clear()
    {
        RuntimeDataPaths.EnsureAppDirectories();
        File.WriteAllText(LogPath, "[]");
    }

    private static void SaveAll(IReadOnlyCollection<ActivityEntry> entries)
    {
        RuntimeDataPaths.EnsureAppDirectories();
        // Pruning runs again on every save, so entries outside the retention window are never
        // written.
        var json = JsonSerializer.Serialize(PruneEntries(entries).OrderBy(entry => entry.TimestampUtc), SerializerOptions);
        File.WriteAllText(LogPath, json);
    }

    private static IReadOnlyList<ActivityEntry> LoadMissingLogEntries()
    {
        return [];
    }

    private static IReadOnlyList<ActivityEntry> RecoverUnreadableLog(string? rawJson, Exception exception)
    {
        // Recovery order matters: salvage entries from the raw text, move the bad file aside, then
        // write a fresh log.
        RuntimeDataPaths.EnsureAppDirectories();

        var recoveredEntries = RecoverReadableEntries(rawJson);
        var backupPath = TryPreserveUnreadableLog();
        var recoveryEntry = CreateRecoveryEntry(backupPath, recoveredEntries.Count, exception);

        var normalized = recoveredEntries.Where(entry => entry is not null).ToList();
        normalized.Add(recoveryEntry);
        normalized = PruneEntries(normalized);

        var recoveryCompleted = false;
        // The log is only rewritten once the unreadable file has been preserved or no longer
        // exists, so the original is never overwritten without a copy.
        if (backupPath is not null || !File.Exists(LogPath))
        {
            try
            {
                SaveAll(normalized);
                recoveryCompleted = true;
            }
            catch
            {
                recoveryCompleted = false;
            }
        }

        var message = recoveredEntries.Count > 0
            ? "Activity history was recovered after the activity log became unreadable."
            : "Activity history was reset after the activity log became unreadable.";
        var details = BuildRecoveryDetails(backupPath, recoveredEntries.Count, exception, recoveryCompleted);

        ActivityLogRecoveryNotice.RecordRecovery(
            LogPath,
            backupPath,
            recoveredEntries.Count,
            message,
            details,
            exception);

        return normalized.OrderByDescending(entry => entry.TimestampUtc).ToList();
    }

    private static List<ActivityEntry> RecoverReadableEntries(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return [];
        }

        var recoveredEntries = new List<ActivityEntry>();
        var rawBytes = Encoding.UTF8.GetBytes(rawJson);
        // Trailing commas and comments are tolerated so that more elements can be read from a file
        // that no longer deserializes as a whole.
        var reader = new Utf8JsonReader(rawBytes, new JsonReaderOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        });

        long elementStartIndex = -1;

        try
        {
            while (reader.Read())
            {
                // Depth 1 with StartObject is an object that is a direct element of the top-level
                // array; nested objects are deeper and are ignored here.
                if (reader.CurrentDepth == 1 && reader.TokenType == JsonTokenType.StartObject)
                {
                    elementStartIndex = reader.TokenStartIndex;
                    continue;
                }

                if (reader.CurrentDepth == 1 && reader.TokenType == JsonTokenType.EndObject && elementStartIndex >= 0)
                {
                    // BytesConsumed at the closing brace minus the start offset is the object's
                    // full byte length, braces included.
                    var consumed = checked((int)(reader.BytesConsumed - elementStartIndex));
                    TryAppendRecoveredEntry(rawBytes, (int)elementStartIndex, consumed, recoveredEntries);
                    elementStartIndex = -1;
                }
            }
        }
        catch (JsonException)
        {
            // Recover whatever readable objects we encountered before the top-level array became invalid.
        }
        catch
        {
            // Treat internal parser state mismatches the same way as invalid JSON and keep whatever we could recover.
        }

        return recoveredEntries
            .Where(entry => entry is not null)
            .OrderBy(entry => entry.TimestampUtc)
            .ToList();
    }

    private static void TryAppendRecoveredEntry(byte[] source, int startIndex, int length, ICollection<ActivityEntry> recoveredEntries)
    {
        try
        {
            var entry = JsonSerializer.Deserialize<ActivityEntry>(source.AsSpan(startIndex, length), SerializerOptions);
            if (entry is not null)
            {
                recoveredEntries.Add(entry);
            }
        }
        catch
        {
            // Skip individual malformed entries and keep the rest of the recovered history.
        }
    }

    /// <summary>
    /// Returns the backup path, or null when nothing could be preserved; it never throws.
    /// </summary>
    private static string? TryPreserveUnreadableLog()
    {
        try
        {
            if (!File.Exists(LogPath))
            {
                return null;
            }

            var directory = Path.GetDirectoryName(LogPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return null;
            }

            Directory.CreateDirectory(directory);

            var filename = Path.GetFileNameWithoutExtension(LogPath);
            var extension = Path.GetExtension(LogPath);
            var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
            // The backup keeps the base name and extension with a local-time stamp between them,
            // for example activity-log.yyyyMMdd-HHmmss.corrupt.json.
            var backupPath = Path.Combine(directory, $"{filename}.{timestamp}.corrupt{extension}");

            if (File.Exists(backupPath))
            {
                // A second recovery within the same second adds the tick count so an existing
                // backup is not hit.
                backupPath = Path.Combine(directory, $"{filename}.{timestamp}-{DateTimeOffset.Now.Ticks}.corrupt{extension}");
            }

            try
            {
                File.Move(LogPath, backupPath);
                return backupPath;
            }
            catch
            {
                // If the move fails, a copy still preserves the content; the unreadable file then
                // stays in place and blocks the rewrite in RecoverUnreadableLog.
                File.Copy(LogPath, backupPath, overwrite: false);
                return backupPath;
            }
        }
        catch
        {
            return null;
        }
    }

    private static ActivityEntry CreateRecoveryEntry(string? backupPath, int recoveredEntryCount, Exception exception)
    {
        var summary = recoveredEntryCount > 0
            ? $"Recovered {recoveredEntryCount} readable activity entr{(recoveredEntryCount == 1 ? "y" : "ies")} after the activity log became unreadable."
            : "Activity history was reset after the activity log became unreadable. No readable entries could be recovered.";

        var detailLines = new List<string>
        {
            "Activity Log Recovery",
            "Status: Info",
            $"Recovered Entries: {recoveredEntryCount}",
            $"Original Log Backup: {(string.IsNullOrWhiteSpace(backupPath) ? "(preservation failed)" : backupPath)}",
            $"Recovery Time (UTC): {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss 'UTC'}",
            $"Reason: {exception.Message}"
        };

        return new ActivityEntry
        {
            ActivityType = ActivityType.Info,
            Title = "Activity History Recovered",
            Summary = summary,
            Details = string.Join(Environment.NewLine, detailLines),
            PerformedBy = Environment.UserName
        };
    }

    private static string BuildRecoveryDetails(string? backupPath, int recoveredEntryCount, Exception exception, bool recoveryCompleted)
    {
        var backupText = string.IsNullOrWhiteSpace(backupPath)
            ? "Original unreadable activity log could not be moved aside automatically."
            : $"Original unreadable activity log was preserved at {backupPath}.";
        var recoveryText = recoveryCompleted
            ? "A new clean activity log was created."
            : "A new clean activity log could not be created automatically.";
        var countText = recoveredEntryCount > 0
            ? $"Recovered {recoveredEntryCount} readable activity entr{(recoveredEntryCount == 1 ? "y" : "ies")}."
            : "No readable activity entries could be recovered.";

        return $"{backupText} {recoveryText} {countText} Error: {exception.Message}";
    }

    private static List<ActivityEntry> PruneEntries(IEnumerable<ActivityEntry> entries)
    {
        var normalized = entries.Where(entry => entry is not null).ToList();
        var retentionDays = LocalAppSettings.GetActivityLogRetentionDays();
        // No configured retention means entries are kept forever.
        if (retentionDays is not int days)
        {
            return normalized;
        }

        // With 30 retention days, anything stamped more than 30 days before now in UTC is dropped.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        return normalized
            .Where(entry => entry.TimestampUtc >= cutoff)
            .ToList();
    }

    private static List<ActivityEntry> RemoveNullEntries(List<ActivityEntry> entries)
    {
        return entries.Where(entry => entry is not null).ToList();
    }
}
