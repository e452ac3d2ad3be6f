/*
 * Resolves where the licensing files live: a current root from DirectoryToolsDataPaths, a legacy
 * root under the common application data folder, and a per-user trial file under local application
 * data. Migration copies license.json and trial.json from the legacy root into the current root
 * only when the legacy file exists and the current one does not, so data already in the current
 * root is never replaced. I/O and access errors during migration are traced and swallowed so the
 * caller continues.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace ADTermPro.Services;

internal static class LicensingDataPaths
{
    private const string AppFolderName = "ADTermPro";
    public const string TrialRegistryKeyPath = @"Software\PriviMex\ADTermPro";

    public static string Root => DirectoryToolsDataPaths.GetAppRoot(AppFolderName);
    public static string LegacyRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        AppFolderName);
    public static string InstalledLicenseFile => Path.Combine(Root, "license.json");
    public static string LegacyInstalledLicenseFile => Path.Combine(LegacyRoot, "license.json");
    public static string TrialStateFile => Path.Combine(Root, "trial.json");
    public static string LegacyProgramDataTrialStateFile => Path.Combine(LegacyRoot, "trial.json");
    public static string LegacyPerUserTrialStateFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppFolderName,
        "trial.json");

    internal static void EnsureMachineDataMigrated()
    {
        try
        {
            EnsureMachineDataMigrated(LegacyRoot, Root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Migration is skipped only for this call; nothing is recorded, so the next call tries
            // again.
            StartupTrace.Write($"Licensing ProgramData migration skipped type={ex.GetType().Name} message='{ex.Message}'");
        }
    }

    /// <summary>
    /// The two copies run in order without their own handling, so if the license copy throws, the
    /// trial copy is not attempted.
    /// </summary>
    internal static void EnsureMachineDataMigrated(string legacyRoot, string currentRoot)
    {
        CopyLegacyMachineFileIfMissing(
            Path.Combine(legacyRoot, "license.json"),
            Path.Combine(currentRoot, "license.json"));
        CopyLegacyMachineFileIfMissing(
            Path.Combine(legacyRoot, "trial.json"),
            Path.Combine(currentRoot, "trial.json"));
    }

    internal static bool CopyLegacyMachineFileIfMissing(string legacyFilePath, string currentFilePath)
    {
        // Returns false when there is nothing to copy or the current file already exists.
        if (!File.Exists(legacyFilePath) || File.Exists(currentFilePath))
        {
            return false;
        }

        var directory = Path.GetDirectoryName(currentFilePath);
        // GetDirectoryName gives null for a root path and an empty string for a bare file name,
        // and both skip directory creation.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // With overwrite false, a file that appears after the existence check makes File.Copy
        // throw IOException rather than replace it.
        File.Copy(legacyFilePath, currentFilePath, overwrite: false);
        return true;
    }
}
