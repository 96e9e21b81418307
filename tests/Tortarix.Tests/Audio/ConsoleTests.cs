using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Xunit;

namespace Tortarix.Tests.Audio;

/// <summary>Runs the built Tortarix.Console on the native host stand-in, as a user would.</summary>
public class ConsoleTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tortarix-console-").FullName;

    // A data folder that does not exist yet: the cache must still be written under it.
    private string DataHome => Path.Combine(_dir, "data");

    public void Dispose() => Directory.Delete(_dir, true);

    private (int Exit, string Out, string Err) Run(params string[] args)
    {
        // The runtime directory sits three levels below the dotnet root, so the test launches the
        // same dotnet that runs it.
        var dotnet = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "..", "..", "..", "dotnet"));
        var start = new ProcessStartInfo(dotnet) { WorkingDirectory = _dir, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Tortarix.Console.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Sends the console's data folder into the temp directory, so the plug-in cache lands
        // under DataHome.
        start.Environment["XDG_DATA_HOME"] = DataHome;
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is read to the end; reading
        // both pipes one after the other could block once the child fills the unread one.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    /// <summary>
    /// Builds two bundle folders, each with a Linux binary, plus Bass.vst3 as a single plain file:
    /// three plug-ins in all.
    /// </summary>
    private string MakePlugins()
    {
        foreach (var bundle in new[] { "plugins/Keys.vst3", "plugins/more/Pad.vst3" })
        {
            var binary = Path.Combine(_dir, bundle, "Contents", "x86_64-linux");
            Directory.CreateDirectory(binary);
            File.WriteAllText(Path.Combine(binary, Path.GetFileNameWithoutExtension(bundle) + ".so"), "");
        }
        File.WriteAllText(Path.Combine(_dir, "plugins", "Bass.vst3"), "");
        return Path.Combine(_dir, "plugins");
    }

    [Fact]
    public void Scan_CachesEachPluginOnceAndReportsProgress()
    {
        var plugins = MakePlugins();

        // The second folder names the same plug-ins by another spelling of the path.
        var (exit, output, _) = Run("scan", "--dir", "plugins", "--dir", plugins + "/more/..");

        Assert.Equal(0, exit);
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Both --dir options resolve to the same folder, so progress counts 3 plug-ins twice while
        // the cache keeps each only once.
        Assert.Equal("PROGRESS:total:6", lines[0]);
        // Each line is compared only up to its last colon, because the path comes after it.
        Assert.Equal(Enumerable.Range(1, 6).Select(i => $"PROGRESS:{i}:"), lines[1..7].Select(l => l[..(l.LastIndexOf(':') + 1)]));
        // Progress shows the path as it was given, while the cache below stores rooted paths.
        Assert.Contains("PROGRESS:1:plugins/", lines[1]);
        using var cache = JsonDocument.Parse(File.ReadAllText(Path.Combine(DataHome, "Tortarix", "plugin-cache.json")));
        var entries = cache.RootElement.EnumerateArray().ToList();
        Assert.Equal(["Bass", "Keys", "Pad"], entries.Select(e => e.GetProperty("name").GetString()).Order());
        Assert.Equal(3, entries.Select(e => e.GetProperty("uid").GetString()).Distinct().Count());
        Assert.All(entries, e => Assert.True(Path.IsPathRooted(e.GetProperty("path").GetString())));
    }

    [Fact]
    public void UnknownCommandsAndMissingArgumentsExitWithUsage()
    {
        var unknown = Run("frob");
        var none = Run();
        var load = Run("load");

        Assert.Equal((1, 1, 1), (unknown.Exit, none.Exit, load.Exit));
        Assert.Contains("Unknown command: frob", unknown.Err);
        Assert.Contains("Usage:", none.Err);
        Assert.Contains("Usage: Tortarix.Console load <path-to-vst3>", load.Err);
    }

    [Fact]
    public void Load_PlaysAnExistingPluginAndFailsForAMissingOne()
    {
        MakePlugins();

        var loaded = Run("load", "plugins/Keys.vst3");
        var missing = Run("load", "plugins/Missing.vst3");

        Assert.Equal(0, loaded.Exit);
        Assert.Contains("Plugin loaded on track 1.", loaded.Out);
        Assert.EndsWith("Done.", loaded.Out.TrimEnd());
        Assert.Equal(1, missing.Exit);
        Assert.Contains("Failed to load plugin.", missing.Err);
    }
}
