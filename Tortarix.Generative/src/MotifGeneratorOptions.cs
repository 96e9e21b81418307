using System.Collections.Generic;
using System.Collections.Immutable;

using Tortarix.Generative.Motif;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative;

/// <summary>Configuration for <see cref="MotifMelodyGenerator"/>.</summary>
public sealed record MotifGeneratorOptions
{
    /// <summary>
    /// Rhythm for the first bar and source of rotated durations when no rhythm weights are set.
    /// </summary>
    public required RhythmicCell SeedCell { get; init; }

    public required PitchMotif SeedMotif { get; init; }

    /// <summary>
    /// Three-weight vector biasing transition selection, indexed by <see cref="MotifTransformation"/>. Empty means the generator's built-in default weights.
    /// </summary>
    public ImmutableArray<float> TransformationWeights { get; init; } = ImmutableArray<float>.Empty;

    /// <summary>
    /// Null is treated as no chords; every bar then anchors on the scale root and notes skip the
    /// chord gate.
    /// </summary>
    public IReadOnlyList<HarmonicSlot> HarmonicSlots { get; init; }

    /// <summary>
    /// Softmax temperature for transition choice; lower values favour the heaviest weight more
    /// strongly.
    /// </summary>
    public float Temperature { get; init; } = 0.15f;

    /// <summary>
    /// Chance per bar, from the second bar on, of nudging one motif offset.
    /// </summary>
    public float PerturbationProbability { get; init; } = 0.5f;

    /// <summary>
    /// Per-duration weights used when a fresh transition re-samples the motif's per-step durations. Empty (or no positive weight) means "no bias — rotate the
    /// seed's durations"; otherwise the array pairs index-by-index with the duration grid (<c>{120, 240, 480, 960, 1920}</c>), each weight raising or lowering
    /// its odds of selection per step.
    /// </summary>
    public ImmutableArray<float> RhythmWeights { get; init; } = ImmutableArray<float>.Empty;

    /// <summary>
    /// Bound on the signed step offsets the generator samples from Fresh transitions and that the perturbation pass operates against. Defaults to <c>5</c>;
    /// smaller values keep the contour narrow.
    /// </summary>
    public int MaxLeapScaleSteps { get; init; } = 5;

    /// <summary>
    /// Per-bar tension envelope sampled with linear interpolation across the pattern's length. Each value is in <c>[0.0, 1.0]</c>; <c>0.5</c> is "unbiased", values
    /// above pull the bar's anchor higher on the ladder (climax), values below pull it lower (cadence). Empty means "no bias" — every bar anchors at its
    /// unbiased ladder position.
    /// </summary>
    public ImmutableArray<float> TensionCurve { get; init; } = ImmutableArray<float>.Empty;

    /// <summary>
    /// Step count of motifs sampled on fresh transitions, clamped to <c>[1, 16]</c>. Default <see langword="null"/> means the seed motif's step count.
    /// </summary>
    public int? TargetStepsPerBar { get; init; }

    /// <summary>
    /// What distribution Fresh transitions sample the per-step signed scale-step offset from. The default <see cref="MotifContourBias.Symmetric"/> samples
    /// uniformly across <c>[-MaxLeapScaleSteps, +MaxLeapScaleSteps]</c>; every other option produces motifs with more contour in a specific direction or shape.
    /// </summary>
    public MotifContourBias ContourBias { get; init; } = MotifContourBias.Symmetric;
}
