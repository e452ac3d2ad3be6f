/*
 * Deals with a local configuration file that turned out to be corrupt. It moves the file to a
 * backup with a timestamp in its name, adds an entry to a log in the same folder, and stores one
 * warning for later. A later caller collects the warning once through TryConsume. A newer record
 * replaces an earlier one that was never collected. Both the move and the logging swallow their
 * own failures, so recording never throws because of file errors.
 */
using System.IO;
using System.Text;

namespace ADTermPro.Services;

public sealed record ConfigurationRecoveryWarning(
    string? ConfigPath,
    string? BackupPath,
    string Message,
    string Details);

public static class ConfigurationRecoveryNotice
{
    /// <summary>
    /// Guards _pendingWarning, which RecordCorruptConfig writes and TryConsume reads and clears
    /// from possibly different threads.
    /// </summary>
    private static readonly object Sync = new();
    private static ConfigurationRecoveryWarning? _pendingWarning;

    public static void RecordCorruptConfig(string configPath, Exception exception)
    {
        // The file is moved before the message is built, so the details can include the backup
        // path, or say that no backup was made.
        var backupPath = TryMoveCorruptConfig(configPath);
        var message = "Local settings were reset because the configuration file was corrupt.";
        var details = backupPath is null
            ? $"{message} Config: {configPath}. Backup could not be created. Error: {exception.Message}"
            : $"{message} Config: {configPath}. Backup: {backupPath}. Error: {exception.Message}";

        WriteDiagnostic(configPath, details, exception);

        lock (Sync)
        {
            _pendingWarning = new ConfigurationRecoveryWarning(configPath, backupPath, message, details);
        }
    }

    /// <summary>
    /// Reading and clearing happen under one lock, so each recorded warning is handed to only one
    /// caller.
    /// </summary>
    public static bool TryConsume(out ConfigurationRecoveryWarning? warning)
    {
        lock (Sync)
        {
            warning = _pendingWarning;
            _pendingWarning = null;
            return warning is not null;
        }
    }

    /// <summary>
    /// Returns null when the file is missing, has no folder, or cannot be moved. For example,
    /// "settings.json" becomes "settings.&lt;yyyyMMdd-HHmmss&gt;.corrupt.json".
    /// </summary>
    private static string? TryMoveCorruptConfig(string configPath)
    {
        try
        {
            if (!File.Exists(configPath))
            {
                return null;
            }

            var directory = Path.GetDirectoryName(configPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return null;
            }

            Directory.CreateDirectory(directory);
            var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
            var fileName = Path.GetFileNameWithoutExtension(configPath);
            var extension = Path.GetExtension(configPath);
            var backupPath = Path.Combine(directory, $"{fileName}.{timestamp}.corrupt{extension}");
            // Two failures in the same second would produce the same name, so the current tick
            // count is added to make it distinct.
            if (File.Exists(backupPath))
            {
                backupPath = Path.Combine(directory, $"{fileName}.{timestamp}-{DateTimeOffset.Now.Ticks}.corrupt{extension}");
            }

            File.Move(configPath, backupPath);
            return backupPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The log file is configuration-recovery.log in the config file's own folder. Each entry holds
    /// a local timestamp with offset, the details line and the full exception text.
    /// </summary>
    private static void WriteDiagnostic(string configPath, string details, Exception exception)
    {
        try
        {
            var directory = Path.GetDirectoryName(configPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            Directory.CreateDirectory(directory);
            var logPath = Path.Combine(directory, "configuration-recovery.log");
            var entry = new StringBuilder()
                .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"))
                .Append(' ')
                .AppendLine(details)
                .AppendLine(exception.ToString())
                .ToString();
            File.AppendAllText(logPath, entry);
        }
        catch
        {
            // Diagnostic logging is best effort.
        }
    }
}
