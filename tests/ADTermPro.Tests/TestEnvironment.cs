using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ADTermPro.Tests;

// The services keep their files under LocalApplicationData; the tests point it at a folder of
// their own before any service reads it, so the real user data is never touched.
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "adtermpro-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs before any test code in the assembly, so no service can read the real folder first.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectUserData()
    {
        Directory.CreateDirectory(Root);
        // On Linux, LocalApplicationData resolves from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
