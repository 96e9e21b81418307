using System.Runtime.InteropServices;
using System.Text.Json;
using Tortarix.Core;

namespace Tortarix.Audio.Vst3;

/// <summary>A VST3 instrument plug-in as the instrument pickers list it.</summary>
public sealed record AvailableInstrument(string InstrumentId, string Name);

/// <summary>The outcome of a plug-in scan.</summary>
public sealed record PluginScanResult(bool Success, int PluginCount, string Message);

/// <summary>
/// The VST3 plug-ins the native host knows: scanned through the host, cached in the file the
/// command-line tool writes, and loaded onto native tracks. Instrument ids are "vst3:" + the
/// plug-in's uid.
/// </summary>
public sealed class Vst3InstrumentProvider
{
    private const string InstrumentPrefix = "vst3:";

    /// <summary>Paths the host skips while scanning: none are kept, so the list is empty.</summary>
    private const string Blocklist = "[]";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly INativeHost _host;
    private volatile IReadOnlyList<PluginInfo> _plugins = [];
    private volatile IReadOnlyList<AvailableInstrument> _instruments = [];

    public Vst3InstrumentProvider(INativeHost host) => _host = host;

    /// <summary>
    /// The cache of <c>Tortarix.Console scan</c>: always under "Tortarix" in the local application
    /// data folder, whatever data folder the app itself uses, and even before that folder exists.
    /// </summary>
    internal static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Tortarix", "plugin-cache.json");

    public IEnumerable<PluginInfo> AllPlugins => _plugins;

    public IReadOnlyList<AvailableInstrument> AvailableInstruments => _instruments;

    public void LoadFromCache()
    {
        if (!File.Exists(CachePath)) return;
        try
        {
            SetPlugins(JsonSerializer.Deserialize<List<PluginInfo>>(File.ReadAllText(CachePath), JsonOptions) ?? []);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            Logger.Warn($"[Vst3] Could not read the plug-in cache {CachePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Scans the host's default VST3 folders and <paramref name="extraPaths"/>, then replaces the
    /// catalogue and the cache. <paramref name="progress"/> gets (0, total, "") once the plug-ins
    /// are found, then (i, total, name) for each one taken into the catalogue.
    /// </summary>
    public Task<PluginScanResult> ScanAsync(IReadOnlyList<string>? extraPaths, Action<int, int, string> progress)
        => Task.Run(() =>
        {
            try
            {
                var found = new List<PluginInfo>();
                var seen = new HashSet<string>();
                AddScanned(_host.ScanPlugins(Blocklist), found, seen);
                foreach (var dir in extraPaths ?? [])
                    AddScanned(_host.ScanPluginDirectory(dir, Blocklist), found, seen);

                progress(0, found.Count, "");
                for (var i = 0; i < found.Count; i++)
                    progress(i + 1, found.Count, found[i].Name);
                SetPlugins(found);

                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllText(CachePath, JsonSerializer.Serialize(found, JsonOptions));
                return new PluginScanResult(true, found.Count, "");
            }
            catch (Exception ex)
            {
                Logger.Error($"[Vst3] Plug-in scan failed: {ex}");
                return new PluginScanResult(false, 0, ex.Message);
            }
        });

    public PluginInfo? GetInfo(string instrumentId)
    {
        if (!instrumentId.StartsWith(InstrumentPrefix, StringComparison.Ordinal)) return null;
        var uid = instrumentId[InstrumentPrefix.Length..];
        return _plugins.FirstOrDefault(p => p.Uid == uid);
    }

    /// <summary>Loads the plug-in onto a new native track; an id of zero or less is a failure.</summary>
    public int LoadPlugin(string instrumentId)
    {
        var info = GetInfo(instrumentId);
        if (info == null)
        {
            Logger.Warn($"[Vst3] No scanned plug-in for '{instrumentId}'");
            return -1;
        }
        return _host.LoadPlugin(info.Path);
    }

    public void UnloadPlugin(int nativeTrackId) => _host.UnloadPlugin(nativeTrackId);

    public void ShowPluginUI(int nativeTrackId, nint ownerHwnd = 0) => _host.ShowPluginUI(nativeTrackId, ownerHwnd);

    public string? GetCurrentProgramName(int nativeTrackId) => _host.GetCurrentProgramName(nativeTrackId);

    public bool SetPluginState(int nativeTrackId, byte[] state) => _host.SetPluginState(nativeTrackId, state);

    public byte[]? GetPluginState(int nativeTrackId) => _host.GetPluginState(nativeTrackId);

    /// <summary>Reads one scan result (a JSON array, freed here) into the list, once per uid.</summary>
    private void AddScanned(nint json, List<PluginInfo> found, HashSet<string> seen)
    {
        if (json == 0) return;
        try
        {
            var plugins = JsonSerializer.Deserialize<List<PluginInfo>>(Marshal.PtrToStringUTF8(json) ?? "[]", JsonOptions) ?? [];
            found.AddRange(plugins.Where(p => !string.IsNullOrEmpty(p.Uid) && seen.Add(p.Uid)));
        }
        finally
        {
            _host.FreeString(json);
        }
    }

    private void SetPlugins(IReadOnlyList<PluginInfo> plugins)
    {
        _plugins = plugins;
        _instruments = plugins.Where(p => p.IsInstrument)
            .Select(p => new AvailableInstrument(InstrumentPrefix + p.Uid, p.Name))
            .ToList();
    }
}
