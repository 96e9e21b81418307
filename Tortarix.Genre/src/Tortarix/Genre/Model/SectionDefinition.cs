using System.Collections.Immutable;

namespace Tortarix.Genre.Model;

/// <summary>A section a genre uses, with its typical length, energy and pattern presets.</summary>
public sealed record SectionDefinition
{
    public required string Name { get; init; }
    public SectionRole Role { get; init; }
    public int TypicalBars { get; init; } = 8;
    public float EnergyLevel { get; init; } = 0.5f;
    public string? GrooveTemplateName { get; init; }
    public float? HarmonicRhythm { get; init; }
    public ImmutableArray<float>? PhraseTensionCurve { get; init; }
    public float? ChordToNoteRatio { get; init; }

    /// <summary>Preset names by <see cref="PatternPresetKeys"/> key.</summary>
    public ImmutableDictionary<string, string> Presets { get; init; } = ImmutableDictionary<string, string>.Empty;

    /// <summary>The preset named for a <see cref="PatternPresetKeys"/> key, or null when the section has none.</summary>
    public string? GetPreset(string key) => Presets.GetValueOrDefault(key);
}
