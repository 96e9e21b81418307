/*
 * Keeps user-defined strum patterns in a JSON file under the local app data folder. The file is
 * loaded lazily once into a static cached list, and Add and Delete change that list and then
 * rewrite the whole file. Steps pass through DTOs that store enum fields by name, and on load
 * those names are parsed case-insensitively.
 */
using System.Text.Json;
using Tortarix.Core;
using Tortarix.Sequencer.Guitar;

namespace Tortarix.UI.Instruments.Guitar;

internal sealed record UserStrumPattern(string Id, string Name, StrumStep[] Steps);

internal static class UserStrumPatternStore {
    private static readonly string FilePath =
        Path.Combine(AppPaths.LocalAppData, "user-strum-patterns.json");

    private const string IdPrefix = "user-";

    /// <summary>
    /// Null until the first Load; after that, every member reads and changes this one list, so All
    /// hands out the live list rather than a snapshot.
    /// </summary>
    private static List<UserStrumPattern>? _cached;

    private static bool _loadFailed;

    public static IReadOnlyList<UserStrumPattern> All => Load();

    /// <summary>
    /// Ids created by Add start with this prefix, so a user pattern can be recognised from its id
    /// alone; the comparison is ordinal and case-sensitive.
    /// </summary>
    public static bool IsUserPattern(string id) => id.StartsWith(IdPrefix, StringComparison.Ordinal);

    public static UserStrumPattern Add(string name, StrumStep[] steps) {
        var list = Load();
        // The id is the prefix plus 32 hex digits, since format "N" drops hyphens. The array is
        // cloned so that replacing elements in the caller's array leaves the stored pattern
        // unchanged.
        var pattern = new UserStrumPattern(IdPrefix + Guid.NewGuid().ToString("N"),
            string.IsNullOrWhiteSpace(name) ? "Custom pattern" : name.Trim(), (StrumStep[])steps.Clone());
        list.Add(pattern);
        Save();
        return pattern;
    }

    public static void Delete(string id) {
        // RemoveAll drops every pattern with a matching id, and the file is rewritten only when at
        // least one was removed.
        if (Load().RemoveAll(p => p.Id == id) > 0) Save();
    }

    private static List<UserStrumPattern> Load() {
        if (_cached != null) return _cached;
        try {
            if (!File.Exists(FilePath)) return _cached = [];
            var dtos = JsonSerializer.Deserialize<List<Dto>>(File.ReadAllText(FilePath)) ?? [];
            return _cached = dtos.Select(FromDto).ToList();
        } catch (Exception ex) {
            Logger.Error("UserStrumPatternStore.Load failed: " + ex.Message);
            // A failed read caches an empty list, and the next Save moves the unreadable file
            // aside before writing, so its patterns are not lost.
            _loadFailed = true;
            return _cached = [];
        }
    }

    private static void Save() {
        try {
            // The move overwrites any existing ".unreadable" file. The flag is cleared before
            // writing so that later saves do not move the newly written file aside.
            if (_loadFailed && File.Exists(FilePath)) File.Move(FilePath, FilePath + ".unreadable", true);
            _loadFailed = false;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var dtos = Load().Select(ToDto).ToList();
            var json = JsonSerializer.Serialize(dtos, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        } catch (Exception ex) {
            Logger.Error("UserStrumPatternStore.Save failed: " + ex.Message);
        }
    }

    private sealed record Dto(string Id, string Name, List<StepDto> Steps);

    private sealed record StepDto(string Direction, byte StringMask, float Velocity, double StrumSpeed,
        string Technique, string Sustain);

    private static Dto ToDto(UserStrumPattern p) => new(p.Id, p.Name,
        p.Steps.Select(s => new StepDto(s.Direction.ToString(), s.StringMask, s.Velocity, s.StrumSpeed,
            s.Technique.ToString(), s.Sustain.ToString())).ToList());

    private static UserStrumPattern FromDto(Dto dto) {
        var steps = new StrumStep[dto.Steps.Count];
        for (var i = 0; i < dto.Steps.Count; i++) {
            var s = dto.Steps[i];
            // On an unknown or missing name, TryParse leaves each enum at its default value, so a
            // bad entry still loads instead of failing.
            Enum.TryParse<StrumDirection>(s.Direction, true, out var dir);
            Enum.TryParse<GuitarBassArticulation>(s.Technique, true, out var tech);
            Enum.TryParse<SustainMode>(s.Sustain, true, out var sus);
            steps[i] = new StrumStep(dir, s.StringMask, s.Velocity) {
                StrumSpeed = s.StrumSpeed, Technique = tech, Sustain = sus,
            };
        }
        return new UserStrumPattern(dto.Id, dto.Name, steps);
    }
}
