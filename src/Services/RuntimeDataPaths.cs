/*
 * Resolves the app's per-user local data folder and its shared root from DirectoryToolsDataPaths,
 * and builds file paths under the local folder.
 */
namespace ADTermPro.Services;

internal static class RuntimeDataPaths
{
    private const string AppFolderName = "ADTermPro";

    public static string LocalRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppFolderName);

    public static string ProgramDataRoot => DirectoryToolsDataPaths.GetAppRoot(AppFolderName);

    public static string File(string fileName)
    {
        return Path.Combine(LocalRoot, fileName);
    }

    /// <summary>
    /// Creates both roots. CreateDirectory does nothing when a folder already exists.
    /// </summary>
    public static void EnsureAppDirectories()
    {
        _ = Directory.CreateDirectory(LocalRoot);
        _ = Directory.CreateDirectory(ProgramDataRoot);
    }
}
