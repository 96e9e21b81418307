using System.Text.Json;
using App.ArticulationMapping;
using Catalog.Sync;
using Microsoft.Extensions.Options;
using Tortarix.Core;
using Tortarix.Core.Security;

namespace Tortarix.Catalog.Patterns;

/// <summary>
/// Reads the pattern lists the catalog sync keeps encrypted under the patterns folder, one bundle
/// per kind, and maps them to pattern definitions. A missing or unreadable bundle gives an empty
/// list, as in the profile store.
/// </summary>
public sealed class PatternStore(IOptions<CatalogOptions> options)
{
    private readonly string _root = options.Value.ResolvedPatternsPath;

    public IReadOnlyList<ChordProgressionDefinition> LoadChordProgressions() =>
        Load<Chord, ChordProgressionDefinition>(la.Defaults.BO(), PatternMapper.ToChordProgressionDefinition);

    public IReadOnlyList<DrumPatternDefinition> LoadDrumPatterns() =>
        Load<DrumPatternModel, DrumPatternDefinition>(la.Defaults.Bo(), PatternMapper.ToDrumPatternDefinition);

    public IReadOnlyList<StrumPatternDefinition> LoadStrumPatterns() =>
        Load<App.ArticulationMapping.Section, StrumPatternDefinition>(la.Defaults.BR(), PatternMapper.ToStrumPatternDefinition);

    public IReadOnlyList<PianoArticulationPatternDefinition> LoadPianoArticulationPatterns() =>
        Load<App.ArticulationMapping.Pattern, PianoArticulationPatternDefinition>(la.Defaults.BQ(), PatternMapper.ToPianoArticulationPatternDefinition);

    public IReadOnlyList<OrganCompingPresetDefinition> LoadOrganCompingPresets() =>
        Load<Song, OrganCompingPresetDefinition>(la.Defaults.Bp(), PatternMapper.ToOrganCompingPresetDefinition);

    public IReadOnlyList<StringBowingPresetDefinition> LoadStringBowingPresets() =>
        Load<Groove, StringBowingPresetDefinition>(la.Defaults.Bq(), PatternMapper.ToStringBowingPresetDefinition);

    public DrumPatternDefinition? GetDrumPattern(string id) => LoadDrumPatterns().FirstOrDefault(p => p.Id == id);

    public StringBowingPresetDefinition? GetStringBowingPreset(string id) => LoadStringBowingPresets().FirstOrDefault(p => p.Id == id);

    public WindPhrasePresetDefinition? GetWindPhrasePreset(string id) =>
        Load<TuneProfile, WindPhrasePresetDefinition>(la.Defaults.Br(), PatternMapper.ToWindPhrasePresetDefinition).FirstOrDefault(p => p.Id == id);

    private IReadOnlyList<TDefinition> Load<TWire, TDefinition>(string folder, Func<TWire, TDefinition> map)
    {
        string path = Path.Combine(_root, folder, la.Defaults.U());
        if (!File.Exists(path))
            return [];

        try
        {
            var items = JsonSerializer.Deserialize<TWire[]>(CacheProtection.ReadEncrypted(path), CatalogSerializer.Options);
            return items is null ? [] : items.Select(map).ToList();
        }
        catch (Exception ex)
        {
            Logger.Error($"[catalog] Failed to read patterns from {path}: {ex.Message}");
            return [];
        }
    }
}
