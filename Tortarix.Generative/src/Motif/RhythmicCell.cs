/*
 * Holds a rhythmic cell as an immutable array of tick durations, with its count and summed length.
 */
using System.Collections.Immutable;

namespace Tortarix.Generative.Motif;

public sealed record RhythmicCell(ImmutableArray<long> Durations)
{
    public int Count => Durations.Length;

    /// <summary>
    /// Summed afresh on each read; an empty cell gives 0.
    /// </summary>
    public long TotalTicks
    {
        get
        {
            long total = 0;

            foreach (long value in Durations)
            {
                total += value;
            }

            return total;
        }
    }
}
