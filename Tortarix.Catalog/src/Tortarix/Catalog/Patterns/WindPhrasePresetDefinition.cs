using System.Collections.Immutable;

namespace Tortarix.Catalog.Patterns;

/// <summary>
/// Source-side pattern definition for wind phrase editor presets.
/// </summary>
public sealed record WindPhrasePresetDefinition
{
    /// <summary>
    /// Gets the creator of the preset, or <see langword="null"/> if unknown.
    /// </summary>
    public AuthorInfo? CreatedBy { get; init; }

    /// <summary>
    /// Gets the degree offsets that define the preset shape.
    /// </summary>
    public ImmutableArray<int> Degrees { get; init; } = [];

    /// <summary>
    /// Gets the developer-facing description, or <see langword="null"/> when none is provided.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Gets the dynamic curve meaning carried by this preset, or <see langword="null"/> when unspecified.
    /// </summary>
    public DynamicCurve? DynamicCurve { get; init; }

    /// <summary>
    /// Gets the ending dynamic meaning carried by this preset, or <see langword="null"/> when unspecified.
    /// </summary>
    public DynamicLevel? DynamicEnd { get; init; }

    /// <summary>
    /// Gets the starting dynamic meaning carried by this preset, or <see langword="null"/> when unspecified.
    /// </summary>
    public DynamicLevel? DynamicStart { get; init; }

    /// <summary>
    /// Gets the musical genres this preset is designed for.
    /// </summary>
    public ImmutableArray<string> Genres { get; init; } = [];

    /// <summary>
    /// Gets the stable catalog identifier, e.g. <c>wind/wind/second-voice-sit</c>.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Gets the display name shown in the preset browser.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the normalised rhythm positions (0.0–1.0) for each note.
    /// </summary>
    public ImmutableArray<double> Rhythm { get; init; } = [];

    /// <summary>
    /// Gets the song sections where this preset is most appropriate.
    /// </summary>
    public ImmutableArray<string> SectionAffinity { get; init; } = [];

    /// <summary>
    /// Gets the preset subfamily, e.g. <c>second-voice</c>, <c>rooted-wide-voice</c>.
    /// </summary>
    public string? Subfamily { get; init; }

    /// <summary>
    /// Gets the searchable semantic tags for this preset.
    /// </summary>
    public ImmutableArray<string> Tags { get; init; } = [];

    /// <summary>
    /// Gets an optional global tone-mode hint, or <see langword="null"/> to preserve the editor's current mode.
    /// </summary>
    public WindArticulation? ToneMode { get; init; }

    /// <summary>
    /// Gets the per-note tonguing implied by the preset.
    /// </summary>
    public ImmutableArray<WindArticulationType> Tonguing { get; init; } = [];

    /// <summary>
    /// Gets the normalised velocity values (0.0–1.0) for each note.
    /// </summary>
    public ImmutableArray<double> Velocities { get; init; } = [];

    /// <summary>
    /// Gets the definition version.
    /// </summary>
    public int Version { get; init; }
}
