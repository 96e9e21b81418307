using System.Collections.Immutable;
using Tortarix.Genre;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Wind;

namespace Tortarix.Generative.Strings;

/// <summary>
/// A declarative preset controlling string comping pattern generation parameters.
/// Uses value semantics; all properties are init-only.
/// </summary>
public sealed record StringCompingPreset
{
    /// <summary>
    /// Bowing strokes per note within the phrase (mapped from <see cref="BowStrokeType"/>).
    /// An empty array leaves the stroke transitions unchanged.
    /// </summary>
    public ImmutableArray<BowStrokeType> Bowing { get; init; } = [];

    /// <summary>
    /// Indices into the chord's pitch classes (absolute value, wrapped by the chord size).
    /// Cycles in parallel with <see cref="Rhythm"/>.
    /// An empty array means all notes use the voiced pitch.
    /// </summary>
    public ImmutableArray<int> Degrees { get; init; } = [];

    /// <summary>
    /// The dynamic curve type for the envelope.
    /// </summary>
    public Sequencer.Wind.DynamicCurve DynamicCurve { get; init; } = Sequencer.Wind.DynamicCurve.Linear;

    /// <summary>
    /// Ending dynamic level.
    /// </summary>
    public DynamicLevel DynamicEnd { get; init; } = DynamicLevel.MF;

    /// <summary>
    /// Starting dynamic level.
    /// </summary>
    public DynamicLevel DynamicStart { get; init; } = DynamicLevel.MF;

    /// <summary>
    /// Note durations expressed in subdivisions.
    /// Cycles for the entire phrase.
    /// An empty array produces sustained notes spanning the full chord.
    /// </summary>
    public ImmutableArray<double> Rhythm { get; init; } = [];

    /// <summary>
    /// Overall tone color mapped from <see cref="StringArticulation"/>.
    /// A null value maps to <see cref="BowToneColor.Arco"/>.
    /// </summary>
    public StringArticulation? ToneMode { get; init; }

    /// <summary>
    /// Velocity multipliers (0.0-1.0) per note.
    /// Cycles in parallel with <see cref="Rhythm"/>.
    /// An empty array uses a default velocity of 0.8.
    /// </summary>
    public ImmutableArray<double> Velocities { get; init; } = [];
}
