using System.Runtime.CompilerServices;

namespace Tortarix.Tests.UI.Studio;

/// <summary>
/// Points the app's data folder (AppPaths.LocalAppData: settings, recents, recovery) at a folder of
/// this test run, so no test touches the user's own files.
/// </summary>
internal static class TestDataHome
{
    [ModuleInitializer]
    internal static void Redirect()
    {
        var home = Directory.CreateTempSubdirectory("tortarix-data").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(home, recursive: true);
    }
}
