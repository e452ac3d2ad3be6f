/*
 * Builds shared per-machine data folder paths: a suite folder under the common application-data
 * directory, with one subfolder per app name beneath it.
 */
namespace ADTermPro.Services;

internal static class DirectoryToolsDataPaths
{
    private const string SuitePublisherFolderName = "PriviMex";
    private const string SuiteFolderName = "DirectoryTools";

    public static string SuiteRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        SuitePublisherFolderName ,
        SuiteFolderName);

    public static string GetAppRoot(string appName)
    {
        return Path.Combine(SuiteRoot , appName);
    }
}
