/*
 * Appends timestamped lines to startup-trace.log under the local data folder. It does so only when
 * the ADTERMPRO_STARTUP_TRACE environment variable was exactly "1" when the class was first used,
 * since the flag is read once.
 */
using System.Text;

namespace ADTermPro.Services;

public static class StartupTrace
{
    private static readonly object Sync = new();
    private static readonly bool Enabled = string.Equals(
        Environment.GetEnvironmentVariable("ADTERMPRO_STARTUP_TRACE"),
        "1",
        StringComparison.Ordinal);

    public static void Write(string message)
    {
        if (!Enabled)
        {
            return;
        }

        // Every failure, from creating the folder to writing, is swallowed, so tracing cannot stop
        // startup.
        try
        {
            var directory = RuntimeDataPaths.LocalRoot;
            Directory.CreateDirectory(directory);

            var path = Path.Combine(directory, "startup-trace.log");
            var entry = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{Environment.NewLine}";
            // The lock keeps writers in this process to one at a time. FileShare.ReadWrite lets
            // other handles read or write the log while it is open.
            lock (Sync)
            {
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var writer = new StreamWriter(stream, Encoding.UTF8);
                writer.Write(entry);
                writer.Flush();
            }
        }
        catch
        {
        }
    }
}
