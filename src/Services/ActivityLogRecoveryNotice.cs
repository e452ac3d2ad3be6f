/*
 * Holds at most one pending recovery warning for the activity log and hands it to a consumer
 * exactly once. RecordRecovery first appends a diagnostic entry to "activity-log-recovery.log" in
 * the log's directory. It then stores the warning under a lock and raises WarningRecorded.
 * TryConsume returns the stored warning and clears it under the same lock, so each warning is
 * taken only once.
 */
using System.Text;

namespace ADTermPro.Services;

public sealed record ActivityLogRecoveryWarning(string LogPath, string? BackupPath, int RecoveredEntryCount, string Message, string Details);

public static class ActivityLogRecoveryNotice
{
    private static readonly object Sync = new();
    /// <summary>
    /// Only the latest warning is kept, so a second RecordRecovery before TryConsume replaces the
    /// first one.
    /// </summary>
    private static ActivityLogRecoveryWarning? _pendingWarning;

    public static event Action? WarningRecorded;

    public static void RecordRecovery(string logPath, string? backupPath, int recoveredEntryCount, string message, string details, Exception? exception = null)
    {
        WriteDiagnostic(logPath, details, exception);

        lock (Sync)
        {
            _pendingWarning = new ActivityLogRecoveryWarning(logPath, backupPath, recoveredEntryCount, message, details);
        }

        // The event is raised after the lock is released. A handler that calls TryConsume gets the
        // warning stored just above, unless another thread took or replaced it first.
        WarningRecorded?.Invoke();
    }

    public static bool TryConsume(out ActivityLogRecoveryWarning? warning)
    {
        lock (Sync)
        {
            if (_pendingWarning is null)
            {
                warning = null;
                return false;
            }

            warning = _pendingWarning;
            _pendingWarning = null;
            return true;
        }
    }

    private static void WriteDiagnostic(string logPath, string details, Exception? exception)
    {
        try
        {
            var logDirectory = Path.GetDirectoryName(logPath);
            // A bare file name such as "activity.log" has an empty directory part, so no
            // diagnostic is written.
            if (string.IsNullOrWhiteSpace(logDirectory))
            {
                return;
            }

            Directory.CreateDirectory(logDirectory);
            var diagnosticPath = Path.Combine(logDirectory, "activity-log-recovery.log");
            // Each entry is a local timestamp with its offset, a space and the details, followed
            // by the full exception text when one was passed in.
            var builder = new StringBuilder()
                .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"))
                .Append(' ')
                .AppendLine(details);

            if (exception is not null)
            {
                builder.AppendLine(exception.ToString());
            }

            File.AppendAllText(diagnosticPath, builder.ToString());
        }
        catch (Exception)
        {
            // The recovery notice must never interfere with normal data loading.
        }
    }
}
