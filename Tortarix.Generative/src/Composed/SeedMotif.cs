using System;
using System.Collections.Immutable;
using Tortarix.Generative.Motif;
using Tortarix.Sequencer;

namespace Tortarix.Generative.Composed;

/// <summary>
/// Generates a <see cref="PitchMotif"/>/<see cref="RhythmicCell"/> pair of the shape a
/// <see cref="ContourShape"/> names, sized for a genre's rhythmic feel — the head motif a
/// <see cref="MotivicAgenda"/> is built around before any transformation or development is
/// applied. The preconditions the deeper composed-module layers
/// (<see cref="Generative.Matrix.PairwiseIntervalMatrix"/>, <see cref="MotivicMeasureScorer"/>,
/// <see cref="Development"/>) rely on — at least three steps and a positive maximum step —
/// are satisfied by construction.
/// </summary>
/// <para>
/// Each shape is a pure contour with a touch of noise: every step's position is set by the
/// shape (<see cref="ContourShape.Rise"/> climbs, <see cref="ContourShape.Fall"/> descends,
/// <see cref="ContourShape.Arch"/> climbs to a peak and descends) and then nudged by a single
/// noise draw; <see cref="ContourShape.Wave"/> leans up and down strictly by index rather than
/// by a random sign. Each step carries a small additive three-way bias (rising, falling, or
/// unchanged) on <see cref="System.Random.Next(int, int)"/> so a given shape still varies in
/// tightness from one call to the next rather than always being the mathematically pure version.
/// </para>
/// <para>
/// Durations come from <see cref="Selection.SoftmaxSelection"/> over the genre's own
/// <see cref="SequencerDefaults.DrumRhythmWeights"/> mapped onto a small palette of five
/// doubling values from 120 to 1920 ticks rather than a fixed sixteenth-grid subdivision
/// count; total durations are clipped to fit strictly under one bar's worth of ticks, leaving
/// the landing margin a phrase end needs.
/// </para>
public static class SeedMotif
{
    /// <summary>
    /// Five doubling values, so a softmax pick index from 0 to 4 maps directly to a duration.
    /// </summary>
    private static readonly long[] DurationGrid = { 120L, 240L, 480L, 960L, 1920L };

    /// <summary>
    /// Builds a seed motif/cell of the named <paramref name="shape"/>. <paramref name="rhythmWeights"/>
    /// is the genre's own feel — typically
    /// <c>SequencerDefaults.ResolveDrumRhythmWeights(profile.Layers?.Drums?.RhythmWeights, profile.RhythmBias)</c> —
    /// and falls back to a mildly-weighted default when empty. <paramref name="maxStep"/> bounds
    /// the span of the shaped contour.
    /// </summary>
    public static (PitchMotif motif, RhythmicCell cell) Generate(
        ContourShape shape,
        int stepCount,
        int maxStep,
        ImmutableArray<float> rhythmWeights,
        Random random)
    {
        // At least 3 steps meets the precondition the downstream layers rely on, and the cap of 7
        // keeps the motif short.
        int steps = Math.Clamp(stepCount, 3, 7);
        // Keeps the bound positive, so a maxStep of 0 or less still produces a contour with some
        // movement.
        int bound = Math.Max(1, maxStep);

        var offsets = ImmutableArray.CreateBuilder<int>(steps);
        for (int i = 0; i < steps; i++)
        {
            offsets.Add(OffsetAt(shape, i, steps, bound, random));
        }

        ImmutableArray<long> durations = SampleDurations(rhythmWeights, steps, random);
        return (new PitchMotif(offsets.MoveToImmutable()), new RhythmicCell(durations));
    }

    /// <summary>
    /// The count is at least 3 here, so dividing by count - 1 never divides by zero.
    /// </summary>
    private static int OffsetAt(ContourShape shape, int index, int count, int bound, Random random)
    {
        // Almost every step's sign (rise/fall) is forced by the shape.
        int noise = random.Next(-1, 2);
        switch (shape)
        {
            case ContourShape.Rise:
                // With 5 steps and a bound of 4, the rise before noise is 0, 1, 2, 3, 4; Min then
                // caps the noisy result at the bound.
                return Math.Min(bound, (int)Math.Round((double)index / (count - 1) * bound) + noise);
            case ContourShape.Fall:
                // With 5 steps and a bound of 4, the fall before noise is 4, 2, 0, -2, -4, and Max
                // floors it at -bound.
                return Math.Max(-bound, bound - ((int)Math.Round((double)index / (count - 1) * bound) * 2) + noise);
            case ContourShape.Arch:
                double mid = (count - 1) / 2.0;
                // Proximity is 1 at the middle index and 0 at both ends, so with a bound of 4 the
                // arch rises from 0 up to 4.
                double proximity = 1.0 - (Math.Abs(index - mid) / Math.Max(1.0, mid));
                return (int)Math.Round(bound * proximity) + noise;
            case ContourShape.Wave:
                // Alternation by index rather than a per-step random sign: even steps lean
                // up and odd steps lean down, with the noise as a pitch nudge on top.
                return index % 2 == 0 ? noise + 1 : noise - 1;
            case ContourShape.Plateau:
                return noise;
            default:
                return 0;
        }
    }

    private static ImmutableArray<long> SampleDurations(ImmutableArray<float> weights, int count, Random random)
    {
        var builder = ImmutableArray.CreateBuilder<long>(count);
        // Used when no weights are given; the index-2 entry, 480 ticks, carries the largest
        // weight.
        ImmutableArray<float> effective = weights.IsDefaultOrEmpty
            ? ImmutableArray.Create(1.0f, 2.0f, 3.0f, 1.0f, 0.5f)
            : weights;

        // The 240-tick margin leaves room for the phrase ending to land inside the bar.
        long budget = SequencerClock.TicksPerBar - 240;
        long used = 0;
        for (int i = 0; i < count; i++)
        {
            int pick = Selection.SoftmaxSelection.Pick(effective.AsSpan(), 1.0f, random);
            int clamped = Math.Clamp(pick, 0, DurationGrid.Length - 1);
            long duration = DurationGrid[clamped];
            long remaining = budget - used;
            // Once the budget is spent, the loop stops early, so the cell can hold fewer durations
            // than the motif has offsets.
            if (remaining <= 0)
            {
                break;
            }

            // A 120-tick note is still added even if it overruns what remains in the budget.
            if (duration > remaining)
            {
                // Fall back to a small fixed duration rather than zero.
                duration = 120;
            }

            builder.Add(duration);
            used += duration;
        }

        // Never empty: if nothing fits, the result is a single 240-tick duration.
        return builder.Count > 0 ? builder.ToImmutable() : ImmutableArray.Create(240L);
    }
}
