using System.Text.Json;
using Tortarix.Core;
using Tortarix.Sequencer.Midi;

namespace Tortarix.Audio.Vst3;

/// <summary>
/// The articulation maps of VST3 instruments, one per instrument and loaded program, read from the
/// scheduler thread and the UI alike. A key is the instrument id, followed by "|" and the program
/// name when the plug-in reports one. Maps saved with <see cref="SaveToDisk"/> are kept in
/// <c>vst3-keyswitches.json</c> under <see cref="AppPaths.LocalAppData"/> and loaded on creation.
/// </summary>
public sealed class Vst3KeyswitchConfig
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly object _lock = new();
    private readonly Dictionary<string, ArticulationMap> _maps = [];
    private readonly Dictionary<string, StoredMap> _saved;
    private readonly string _path = Path.Combine(AppPaths.LocalAppData, "vst3-keyswitches.json");

    public Vst3KeyswitchConfig()
    {
        _saved = Load(_path);
        foreach (var (key, stored) in _saved)
            _maps[key] = stored.ToMap();
    }

    public static string ComposeKey(string instrumentId, string? programName)
        => string.IsNullOrEmpty(programName) ? instrumentId : instrumentId + "|" + programName;

    public ArticulationMap GetMap(string key)
    {
        lock (_lock) return _maps.GetValueOrDefault(key) ?? ArticulationMap.None;
    }

    public void SetMap(string key, ArticulationMap map)
    {
        lock (_lock) _maps[key] = map;
    }

    /// <summary>Writes the map now held under <paramref name="key"/> to the store file.</summary>
    public void SaveToDisk(string key)
    {
        lock (_lock)
        {
            if (_maps.TryGetValue(key, out var map)) _saved[key] = StoredMap.From(map);
            else _saved.Remove(key);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_saved, JsonOptions));
            }
            catch (IOException ex)
            {
                Logger.Warn($"[Vst3KeyswitchConfig] Could not save {_path}: {ex.Message}");
            }
        }
    }

    private static Dictionary<string, StoredMap> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, StoredMap>>(File.ReadAllText(path)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            Logger.Warn($"[Vst3KeyswitchConfig] Could not read {path}: {ex.Message}");
        }
        return [];
    }

    /// <summary>One trigger as stored: Type is "keyswitch" (Number = note), "cc" (Number = controller) or "program".</summary>
    private sealed record StoredTrigger(string Type, int Number, int Value, int? Channel, int? LeadTimeMs);

    private sealed record StoredMap(int DefaultKeyswitch, Dictionary<Articulation, StoredTrigger> Triggers)
    {
        public static StoredMap From(ArticulationMap map) => new(map.DefaultKeyswitch,
            map.Triggers.ToDictionary(kv => kv.Key, kv => kv.Value switch
            {
                KeyswitchTrigger k => new StoredTrigger("keyswitch", k.Note, 0, k.Channel, k.LeadTimeMs),
                CcTrigger c => new StoredTrigger("cc", c.Controller, c.Value, c.Channel, c.LeadTimeMs),
                ProgramChangeTrigger p => new StoredTrigger("program", p.Program, 0, p.Channel, p.LeadTimeMs),
                _ => throw new NotSupportedException(kv.Value.GetType().Name),
            }));

        public ArticulationMap ToMap() => new(Triggers.ToDictionary(kv => kv.Key, kv => (kv.Value.Type switch
        {
            "cc" => (ArticulationTrigger)new CcTrigger(kv.Value.Number, kv.Value.Value),
            "program" => new ProgramChangeTrigger(kv.Value.Number),
            _ => new KeyswitchTrigger(kv.Value.Number),
        }) with { Channel = kv.Value.Channel, LeadTimeMs = kv.Value.LeadTimeMs }), DefaultKeyswitch);
    }
}
