using System;
using System.Collections.Immutable;

namespace Tortarix.Generative.Composed;

using Tortarix.Generative.Motif;

/// <summary>
/// A member of the classical motif transformation vocabulary: transposition, inversion,
/// retrograde, augmentation and diminution. Deliberately disjoint from
/// <see cref="Transform.MotifTransform"/> so the two parallel layers can never be confused.
/// </summary>
public abstract record MotifOperator
{
    /// <summary>
    /// Applies the operator to a pitch contour and a rhythmic cell together — the invariant
    /// that keeps the motif usable as a whole is that
    /// <c>Apply(motif, cell).motif.Count == Apply(motif, cell).cell.Count</c>. Retrograde
    /// reverses both and augmentation/diminution change only the cell, so the two are always
    /// aligned.
    /// </summary>
    public (PitchMotif motif, RhythmicCell cell) Apply(PitchMotif motif, RhythmicCell cell) => this switch
    {
        Transpose t => (TransposeMotif(motif, t.K), cell),
        Invert i => (InvertMotif(motif, i.Axis), cell),
        Retrograde => (ReverseMotif(motif), ReverseCell(cell)),
        Augment => (motif, ScaleCell(cell, 2.0)),
        Diminish d => (motif, ScaleCell(cell, 1.0 / Math.Max(1, d.P))),
        _ => (motif, cell),
    };

    /// <summary>
    /// Adds K to every offset, so the motif keeps its shape and its Count; a K of 0 returns the
    /// same instance unchanged.
    /// </summary>
    private static PitchMotif TransposeMotif(PitchMotif motif, int k)
    {
        if (k == 0)
        {
            return motif;
        }

        // Sized to motif.Count so MoveToImmutable can succeed; it throws unless exactly Count
        // items were added.
        var b = ImmutableArray.CreateBuilder<int>(motif.Count);
        foreach (int step in motif.Offsets)
        {
            b.Add(step + k);
        }

        return new PitchMotif(b.MoveToImmutable());
    }

    private static PitchMotif InvertMotif(PitchMotif motif, int axis)
    {
        var b = ImmutableArray.CreateBuilder<int>(motif.Count);
        foreach (int step in motif.Offsets)
        {
            // Reflects each offset across the axis: with axis 2, an offset of 5 becomes -1 and an
            // offset of 0 becomes 4.
            b.Add((2 * axis) - step);
        }

        return new PitchMotif(b.MoveToImmutable());
    }

    private static PitchMotif ReverseMotif(PitchMotif motif)
    {
        // A motif of zero or one offsets reads the same reversed, so the input is returned as is.
        if (motif.Count <= 1)
        {
            return motif;
        }

        var b = ImmutableArray.CreateBuilder<int>(motif.Count);
        for (int i = motif.Count - 1; i >= 0; i--)
        {
            b.Add(motif.Offsets[i]);
        }

        return new PitchMotif(b.MoveToImmutable());
    }

    private static RhythmicCell ReverseCell(RhythmicCell cell)
    {
        // Reversed in the same way as the motif, so durations keep their pairing with pitches
        // after retrograde.
        if (cell.Count <= 1)
        {
            return cell;
        }

        var b = ImmutableArray.CreateBuilder<long>(cell.Count);
        for (int i = cell.Count - 1; i >= 0; i--)
        {
            b.Add(cell.Durations[i]);
        }

        return new RhythmicCell(b.MoveToImmutable());
    }

    /// <summary>
    /// Scales every duration and rounds it; durations are floored at 1 so a shrinking cell never
    /// holds a zero length.
    /// </summary>
    private static RhythmicCell ScaleCell(RhythmicCell cell, double factor)
    {
        var b = ImmutableArray.CreateBuilder<long>(cell.Count);
        foreach (long d in cell.Durations)
        {
            // For example, 120 ticks scaled by 1/3 gives 40, and 1 tick scaled by 1/2 rounds to 0
            // and then becomes 1.
            long scaled = (long)Math.Round(d * factor);
            b.Add(Math.Max(1, scaled));
        }

        return new RhythmicCell(b.MoveToImmutable());
    }

    /// <summary>
    /// The identity operator — retains the motif unchanged, the composed-section analogue
    /// of <see cref="Transform.MotifTransform.Statement"/>.
    /// </summary>
    public sealed record Identity : MotifOperator;

    /// <summary>
    /// Shifts every pitch by <paramref name="K"/> steps — the skeleton of sequence in the
    /// Baroque, where a figure is restated at a new degree nearly intact.
    /// </summary>
    public sealed record Transpose(int K) : MotifOperator;

    /// <summary>
    /// Mirrors the contour around <paramref name="Axis"/>: every rising step falls by the
    /// same amount and vice versa, the Classical reworking that keeps a caricatured motif
    /// liftable out of its original context.
    /// </summary>
    public sealed record Invert(int Axis = 0) : MotifOperator;

    /// <summary>
    /// Replays the motif from its last note back to its first, reversing the durations in
    /// step so the cell stays glued to its pitches — the Romantic sculpting move that makes
    /// a caricature look back the way it came.
    /// </summary>
    public sealed record Retrograde : MotifOperator;

    /// <summary>
    /// Doubles every rhythmic value while holding the pitches — ritenuto, or the way a
    /// scored cadential figure is itself expanded at its formal close.
    /// </summary>
    public sealed record Augment : MotifOperator;

    /// <summary>
    /// Divides every rhythmic value by <paramref name="P"/> while holding the pitches — the
    /// opposite perspective to <see cref="Augment"/>, used when a caricature is motivically
    /// dramatised rather than stretched out.
    /// </summary>
    public sealed record Diminish(int P = 2) : MotifOperator;

    /// <summary>
    /// Re-renders the same pitches and durations through the caricature's expression, without
    /// touching either — the ornamental counterpart to touching neither.
    /// </summary>
    public sealed record Vary : MotifOperator;
}
