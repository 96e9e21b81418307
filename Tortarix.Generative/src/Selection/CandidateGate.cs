using System.Collections.Immutable;

using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.Generative.Selection;

/// <summary>
/// Pre-softmax candidate filter: on long, strong-beat slots, keep only pitch classes
/// in the prevailing chord (sonorous chord tone). Pure over (pool, chord/beat).
/// </summary>
public static class CandidateGate
{
    /// <summary>
    /// 960 ticks or more counts as long; shorter notes on strong beats pass unfiltered unless the
    /// beat strength is 0.
    /// </summary>
    private const long LongDurationTicks = 960L;

    public readonly record struct GateInputs(long DurationTicks, int BeatStrength, Chord Chord);

    public static bool Allows(Tortarix.Theory.Core.PitchClass pitch, GateInputs inputs)
    {
        if (!IsLongStrong(inputs))
        {
            return true;
        }

        return inputs.Chord.PitchClasses().Contains(pitch);
    }

    /// <summary>
    /// Filtered candidate indices into <paramref name="pool"/>. On other slots returns
    /// the full unfiltered range.
    /// </summary>
    public static IReadOnlyList<int> SurvivingIndices(IReadOnlyList<Note> pool, GateInputs inputs)
    {
        if (!IsLongStrong(inputs))
        {
            return AllIndices(pool.Count);
        }

        ImmutableArray<PitchClass> pcs = inputs.Chord.PitchClasses();
        var list = new List<int>(pool.Count);
        for (int i = 0; i < pool.Count; i++)
        {
            // Indices keep pool order; an empty result means the caller needs the nearest-tone
            // fallback.
            if (pcs.Contains(pool[i].Pitch))
            {
                list.Add(i);
            }
        }

        return list;
    }

    /// <summary>
    /// Empty-intersection fallback: nearest chord-tone MIDI to the previous
    /// pitch, else the nearest note in the pool — returned as an index into <paramref name="pool"/>.
    /// Deterministic, no RNG.
    /// </summary>
    public static int NearestChordToneIndex(
        IReadOnlyList<Note> pool,
        Note? previous,
        Chord chord)
    {
        // An empty pool still returns 0, so callers must not index the pool without checking its
        // count.
        if (pool.Count == 0)
        {
            return 0;
        }

        ImmutableArray<PitchClass> pcs = chord.PitchClasses();
        // With no previous note, distance is measured from the first pool entry, so that entry
        // wins ties at distance 0.
        int target = previous?.MidiNote ?? pool[0].MidiNote;
        int best = -1;
        int bestDist = int.MaxValue;
        for (int i = 0; i < pool.Count; i++)
        {
            if (!pcs.Contains(pool[i].Pitch))
            {
                continue;
            }

            int dist = Math.Abs(pool[i].MidiNote - target);
            // Strict less-than keeps the lowest index among equally near chord tones, e.g. target
            // 60 with candidates 57 and 63 picks whichever comes first.
            if (dist < bestDist)
            {
                bestDist = dist;
                best = i;
            }
        }

        // No pool note is a chord tone, so fall back to the nearest note of any pitch class.
        if (best < 0)
        {
            best = 0;
            bestDist = Math.Abs(pool[0].MidiNote - target);
            for (int i = 1; i < pool.Count; i++)
            {
                int dist = Math.Abs(pool[i].MidiNote - target);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Beat strength 0 gates regardless of duration; strength 1 gates only at 960 ticks or more; 2
    /// and above never gate. A null chord disables gating entirely.
    /// </summary>
    private static bool IsLongStrong(GateInputs inputs)
    {
        if (inputs.Chord is null)
        {
            return false;
        }

        if (inputs.BeatStrength == 0)
        {
            return true;
        }

        return inputs.DurationTicks >= LongDurationTicks && inputs.BeatStrength <= 1;
    }

    private static IReadOnlyList<int> AllIndices(int count)
    {
        var array = new int[count];
        for (int i = 0; i < count; i++)
        {
            array[i] = i;
        }

        return array;
    }
}
