using System.Collections.Immutable;
using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Composed;
using Tortarix.Genre.Model;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Background;

/// <summary>
/// The parameters of a song's background layer.
/// </summary>
public sealed record BackgroundOptions
{
    /// <summary>
    /// Length of the song in ticks.
    /// </summary>
    public required long LengthTicks { get; init; }

    /// <summary>
    /// The harmonic skeleton of the song.
    /// </summary>
    public required IReadOnlyList<HarmonicSlot> Chords { get; init; }

    /// <summary>
    /// The song's key.
    /// </summary>
    public required MusicalKey Key { get; init; }

    /// <summary>
    /// The other arrangement layers the bed registers against — the registers they
    /// occupy and their density.
    /// </summary>
    public LayerContext Layers { get; init; } = LayerContext.Empty;

    /// <summary>
    /// The genre whose form, extension taste and velocity the bed adopts.
    /// </summary>
    public GenreProfile Genre { get; init; } = GenreProfile.Neutral;

    /// <summary>
    /// The submitted macro-form the background cycles.
    /// </summary>
    public ImmutableArray<FormSection> Form { get; init; } = ImmutableArray<FormSection>.Empty;

    /// <summary>
    /// The shared <see cref="ArrangementPlan"/>, when the song was planned. The background
    /// reads each planned section's tension and harmonic richness; <c>null</c> falls back
    /// to structural defaults by role.
    /// </summary>
    public ArrangementPlan? Plan { get; init; }

    /// <summary>
    /// The lower bound of the register range the background may occupy (inclusive).
    /// </summary>
    public int LowMidi { get; init; } = BackgroundConstraints.DefaultLowMidi;

    /// <summary>
    /// The upper bound of the register range the background may occupy (inclusive).
    /// </summary>
    public int HighMidi { get; init; } = BackgroundConstraints.DefaultHighMidi;

    /// <summary>
    /// How dense or sparse the voicings are, 0–1. Read as the song's baseline voice
    /// count for the bed, thinned where the arrangement's own layers are dense —
    /// density-driven entry — and tempered by each section's <see cref="Plan"/>.
    /// </summary>
    public float Richness { get; init; } = BackgroundConstraints.DefaultRichness;

    /// <summary>
    /// The extension probability, in 0–1; <c>null</c> defers to the genre.
    /// </summary>
    public float? Extensions { get; init; }

    /// <summary>
    /// Whether the bed may anchor itself with a pedal tone in its lowest register.
    /// </summary>
    public bool UsePedalTones { get; init; } = true;

    /// <summary>
    /// Whether a section whose harmony is static across its bars may be voiced as a
    /// sustained modal drone rather than the walking background voicing.
    /// </summary>
    public bool UseModalDrone { get; init; } = true;
}
