using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Background;

/// <summary>
/// Voice-leads one <see cref="BandPlan"/> across a progression: every sounding note
/// starts on a chord's downbeat and holds until its tone changes, so a chord change
/// is a clean swap rather than a reading blur. Each chord the bands are placed with
/// minimal total motion, in one of their register's octaves.
/// </summary>
public static class BackgroundVoiceLeader
{
    /// <summary>
    /// Leads <paramref name="plan"/> over <paramref name="chords"/> inside
    /// <c>[bandLow, bandHigh]</c>, starting the bands near the middle of that span.
    /// Returns notes tone by tone, each in time order.
    /// </summary>
    public static IReadOnlyList<NoteEvent> LeadBand(
        BandPlan plan, IReadOnlyList<HarmonicSlot> chords, Scale scale,
        int bandLow, int bandHigh, float velocity)
    {
        // With no roles or no chords there is nothing to lead, so the result is empty rather than
        // a zero-length note.
        int tones = plan.Roles.Length;
        if (tones == 0 || chords.Count == 0)
        {
            return Array.Empty<NoteEvent>();
        }

        int center = (bandLow + bandHigh) / 2;
        var placed = new int[tones][];
        for (int t = 0; t < tones; t++)
        {
            placed[t] = new int[chords.Count];
        }

        // Seed around the middle of the band, then move as little as the harmony allows.
        var current = new int[tones];
        for (int t = 0; t < tones; t++)
        {
            PitchClass target = ChordToneResolver.Resolve(plan.Roles[t], chords[0].Chord, scale);
            current[t] = RegisterBands.PlacePitchClass(target, center, bandLow, bandHigh);
            placed[t][0] = current[t];
        }

        // Each chord is placed against the previous chord's placement, so motion is minimised
        // pairwise and not over the whole progression.
        for (int i = 1; i < chords.Count; i++)
        {
            var targets = new PitchClass[tones];
            for (int t = 0; t < tones; t++)
            {
                targets[t] = ChordToneResolver.Resolve(plan.Roles[t], chords[i].Chord, scale);
            }

            // The permutation chosen here decides which voice carries which role from now on, so a
            // voice can swap roles between chords to avoid a leap.
            int[] next = BestAssignment(current, targets, bandLow, bandHigh);
            for (int t = 0; t < tones; t++)
            {
                current[t] = next[t];
                placed[t][i] = next[t];
            }
        }

        var notes = new List<NoteEvent>();
        for (int t = 0; t < tones; t++)
        {
            int segmentStart = 0;
            // The loop runs one past the last chord so the final held segment is always flushed as
            // a note.
            for (int i = 1; i <= chords.Count; i++)
            {
                // Only an exact MIDI change ends a note; repeated identical placements merge into
                // one sustained event.
                bool boundary = i == chords.Count || placed[t][i] != placed[t][segmentStart];
                if (!boundary)
                {
                    continue;
                }

                long start = chords[segmentStart].StartTick;
                // A note ends at the last chord of its run, so any gap between chord slots is
                // covered only if slots are contiguous.
                long end = chords[i - 1].EndTick;
                notes.Add(new NoteEvent(
                    Note.FromMidi(placed[t][segmentStart]), start, end - start, velocity));
                segmentStart = i;
            }
        }

        return notes;
    }

    /// <summary>
    /// Places the target pitch classes (one per voice) against the current octaves,
    /// choosing the assignment with the least total motion. Tone counts are tiny
    /// (2-3), so trying every permutation is exact and cheap.
    /// </summary>
    private static int[] BestAssignment(int[] current, PitchClass[] targets, int bandLow, int bandHigh)
    {
        int tones = current.Length;
        int bestCost = int.MaxValue;
        var best = new int[tones];

        // With n tones this tries n! orders, so cost grows quickly beyond the two or three tones a
        // plan holds.
        foreach (int[] order in Permutations(tones))
        {
            var candidate = new int[tones];
            int cost = 0;
            for (int t = 0; t < tones; t++)
            {
                int placed = RegisterBands.PlacePitchClass(targets[order[t]], current[t], bandLow, bandHigh);
                candidate[t] = placed;
                cost += Math.Abs(placed - current[t]);
            }

            // Strict less-than keeps the first permutation found on ties, and the identity order
            // is generated first.
            if (cost < bestCost)
            {
                bestCost = cost;
                Array.Copy(candidate, best, tones);
            }
        }

        return best;
    }

    private static IEnumerable<int[]> Permutations(int n)
    {
        var items = new int[n];
        for (int i = 0; i < n; i++)
        {
            items[i] = i;
        }

        return Permute(items, 0);
    }

    private static IEnumerable<int[]> Permute(int[] items, int start)
    {
        // Stopping at the last index yields one copy per arrangement; the clone matters because
        // items is mutated in place.
        if (start >= items.Length - 1)
        {
            yield return (int[])items.Clone();
            yield break;
        }

        for (int i = start; i < items.Length; i++)
        {
            Swap(items, start, i);
            foreach (int[] rest in Permute(items, start + 1))
            {
                yield return rest;
            }

            // Swapping back restores the array so the next branch starts from the same order.
            Swap(items, start, i);
        }
    }

    private static void Swap(int[] items, int a, int b)
    {
        int t = items[a];
        items[a] = items[b];
        items[b] = t;
    }
}
