/*
 * Decides where the termination and cleanup profile JSON files live. It uses a folder chosen in
 * local settings, or the per-user app data folder when none is set. Folders are compared as full
 * paths, ignoring case and trailing separators.
 */
namespace ADTermPro.Services;

public static class ProfileStorageLocationService
{
    public const string TerminationProfilesFileName = "termination-profiles.json";
    public const string CleanupProfilesFileName = "cleanup-profiles.json";

    public static string DefaultFolder => RuntimeDataPaths.LocalRoot;

    public static string GetActiveFolder()
    {
        return NormalizeFolderOrDefault(LocalAppSettings.GetProfileStorageFolder());
    }

    public static void SetActiveFolder(string? folder)
    {
        var normalized = NormalizeFolder(folder);
        // Storing an empty value rather than the default path itself means a cleared setting and a
        // setting equal to the default both read back as the default.
        if (string.IsNullOrWhiteSpace(normalized) || PathsEqual(normalized, DefaultFolder))
        {
            LocalAppSettings.SetProfileStorageFolder(string.Empty);
            return;
        }

        LocalAppSettings.SetProfileStorageFolder(normalized);
    }

    public static string GetTerminationProfilesPath(string? folder = null)
    {
        return Path.Combine(NormalizeFolderOrDefault(folder), TerminationProfilesFileName);
    }

    public static string GetCleanupProfilesPath(string? folder = null)
    {
        return Path.Combine(NormalizeFolderOrDefault(folder), CleanupProfilesFileName);
    }

    public static string NormalizeFolderOrDefault(string? folder)
    {
        // Null or blank falls back to the default. Relative input resolves against the current
        // directory through GetFullPath.
        return string.IsNullOrWhiteSpace(folder) ? Path.GetFullPath(DefaultFolder) : NormalizeFolder(folder);
    }

    public static bool IsDefaultFolder(string? folder)
    {
        return PathsEqual(NormalizeFolderOrDefault(folder), DefaultFolder);
    }

    public static bool PathsEqual(string? left, string? right)
    {
        return string.Equals(
            NormalizePath(left),
            NormalizePath(right),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeFolder(string? folder)
    {
        var trimmed = folder?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(trimmed)
            ? string.Empty
            : Path.GetFullPath(trimmed);
    }

    private static string NormalizePath(string? path)
    {
        // Trimming separators makes "C:\Data\" equal "C:\Data". Because blank input maps to the
        // default folder, PathsEqual(null, DefaultFolder) is true.
        return NormalizeFolderOrDefault(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
