// Tortarix.Console — CLI tool for scanning plugins and
// validating the audio engine.
//
// Usage:
//   dotnet run --project Tortarix.Console -- scan
//   dotnet run --project Tortarix.Console -- scan --dir "C:\Program Files\Common Files\VST3"
//   dotnet run --project Tortarix.Console -- load "<path to vst3>"

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using Tortarix.Native;

class Program
{
    /// <summary>
    /// Dispatches on the first argument and returns the subcommand's exit code, or 1 when no
    /// command or an unknown command is given.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage:");
            Console.Error.WriteLine("  Tortarix.Console scan [--dir <path>]...");
            Console.Error.WriteLine("  Tortarix.Console load <path-to-vst3>");
            return 1;
        }

        var command = args[0];

        if (command == "scan")
            return RunScan(args);
        if (command == "load")
            return RunLoad(args);

        Console.Error.WriteLine($"Unknown command: {command}");
        return 1;
    }

    internal static int RunScan(string[] args)
    {
        var dirs = new List<string>();
        // Starts at 1 to skip the command word; the ++i consumes the value so it is not reread as
        // a flag, a trailing "--dir" with no value is dropped, and any other argument is ignored.
        for (var i = 1; i < args.Length; i++)
        {
            if (args[i] == "--dir" && i + 1 < args.Length)
                dirs.Add(args[++i]);
        }

        // Files are listed before the engine starts so the total can be reported first; with no
        // usable directory the list is empty and an empty array is still written to the cache.
        var files = EnumeratePluginFiles(dirs);

        // Progress goes to standard output as PROGRESS lines: the total first, then one line per
        // file with a 1-based index and its path.
        Console.WriteLine($"PROGRESS:total:{files.Count}");

        // Init returning 0 means failure; the finally with Shutdown is entered only after a
        // successful Init.
        if (NativeHost.Init() == 0)
        {
            Console.Error.WriteLine("Failed to initialize audio engine.");
            return 1;
        }

        try
        {
            var result = new List<JsonElement>();
            // Shared across all files, so when two bundles report the same uid only the first one
            // scanned is kept.
            var seenUids = new HashSet<string>();
            var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

            for (var i = 0; i < files.Count; i++)
            {
                var file = files[i];
                Console.WriteLine($"PROGRESS:{i + 1}:{file}");
                var ptr = NativeHost.ScanPluginFile(file);
                // A zero pointer skips the file without a message; otherwise the string is freed
                // in finally even if parsing throws.
                if (ptr != IntPtr.Zero)
                {
                    try
                    {
                        // A null conversion becomes "[]", an empty array that adds nothing.
                        var json = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(ptr) ?? "[]";
                        AppendUniquePlugins(json, result, seenUids, jsonOptions);
                    }
                    finally
                    {
                        NativeHost.FreeString(ptr);
                    }
                }
            }

            var cachePath = GetCachePath();
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            // Rewrites the whole cache on every run rather than merging with earlier results.
            File.WriteAllText(cachePath, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));

            Console.WriteLine($"Scanned {result.Count} plugins → {cachePath}");
            return 0;
        }
        finally
        {
            NativeHost.Shutdown();
        }
    }

    internal static List<string> EnumeratePluginFiles(List<string> searchDirs)
    {
        // Paths are compared case-insensitively, so a file reached through two overlapping search
        // directories with identical path text is listed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();

        foreach (var dir in searchDirs)
        {
            if (!Directory.Exists(dir)) continue;
            // Matches both files and directories named *.vst3 and descends into matched
            // directories too, so a nested *.vst3 entry is listed as well.
            foreach (var path in Directory.EnumerateFileSystemEntries(dir, "*.vst3", SearchOption.AllDirectories))
            {
                if (seen.Add(path))
                    result.Add(path);
            }
        }

        return result;
    }

    internal static void AppendUniquePlugins(string json, List<JsonElement> result, HashSet<string> seenUids, JsonSerializerOptions options)
    {
        // The root must be a JSON array, or EnumerateArray throws.
        using var doc = JsonDocument.Parse(json);
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            string? uid = null;
            // Checks "uid" before "Uid"; an item with neither, or with a null value, is dropped.
            if (item.TryGetProperty("uid", out var lowerUid))
                uid = lowerUid.GetString();
            if (uid == null && item.TryGetProperty("Uid", out var upperUid))
                uid = upperUid.GetString();
            if (uid != null && seenUids.Add(uid))
                result.Add(item.Clone());
        }
    }

    internal static string GetCachePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Tortarix", "plugin-cache.json");

    internal static int RunLoad(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: Tortarix.Console load <path-to-vst3>");
            return 1;
        }

        var pluginPath = args[1];

        Console.WriteLine("Initializing audio engine...");
        if (NativeHost.Init() == 0)
        {
            Console.Error.WriteLine("Failed to initialize audio engine.");
            return 1;
        }

        try
        {
            Console.WriteLine($"Loading plugin: {pluginPath}");
            var trackId = NativeHost.LoadPlugin(pluginPath);

            // A negative track id signals that the plugin could not be loaded.
            if (trackId < 0)
            {
                Console.Error.WriteLine("Failed to load plugin.");
                return 1;
            }

            Console.WriteLine($"Plugin loaded on track {trackId}. Playing C4...");
            // MIDI note 60 is middle C; it is held for one second, and the later 500 ms pause lets
            // the release sound before Shutdown.
            NativeHost.NoteOn(trackId, 60, 0.8f, 0);
            Thread.Sleep(1000);
            NativeHost.NoteOff(trackId, 60);
            Thread.Sleep(500);

            Console.WriteLine("Done.");
            return 0;
        }
        finally
        {
            NativeHost.Shutdown();
        }
    }
}
