using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Texture;

/// <summary>
/// Reads a master's voicings out of its notes. Notes that start close together form one voicing, a cluster.
/// Each cluster carries the loudest velocity among its notes. Texture layers bond to these clusters.
/// </summary>
public static class OnsetBond
{
    /// <summary>
    /// Two notes that start at most this many ticks apart belong to one voicing.
    /// </summary>
    private const long ClusterWindow = 60;

    /// <summary>
    /// The source's note clusters, one per distinct moment of motion. Each carries the loudest velocity
    /// among its notes and is held until the next one begins.
    /// </summary>
    public static IReadOnlyList<SourceOnset> Onsets(IReadOnlyList<NoteEvent> sourceNotes, long lengthTicks)
    {
        if (sourceNotes.Count == 0 || lengthTicks <= 0)
        {
            return Array.Empty<SourceOnset>();
        }

        var starts = new List<long>();
        var velocities = new List<float>();
        foreach (var note in sourceNotes)
        {
            // Notes starting before zero or at or past the master's end are dropped entirely, so
            // they neither open a cluster nor raise its velocity.
            if (note.StartTick < 0 || note.StartTick >= lengthTicks)
            {
                continue;
            }

            // Clustering compares with the previous cluster's first note, not the last note, so a
            // cluster spans at most 60 ticks from its start. This assumes notes arrive sorted by
            // start tick; unsorted input can open a new cluster for a note earlier than the
            // previous one.
            if (starts.Count > 0 && note.StartTick - starts[^1] <= ClusterWindow)
            {
                velocities[^1] = Math.Max(velocities[^1], note.Velocity);
            }
            else
            {
                starts.Add(note.StartTick);
                velocities.Add(note.Velocity);
            }
        }

        var onsets = new List<SourceOnset>(starts.Count);
        for (var i = 0; i < starts.Count; i++)
        {
            // Each cluster is held until the next one begins; the last one to the end of the master.
            var end = i + 1 < starts.Count ? starts[i + 1] : lengthTicks;
            // Guards against a zero or negative hold, which occurs when a later cluster does not
            // start after this one, for instance with unsorted input.
            if (end <= starts[i])
            {
                continue;
            }

            onsets.Add(new SourceOnset(starts[i], end - starts[i], velocities[i]));
        }

        return onsets;
    }

    /// <summary>
    /// The source's sounding extents in time. Where there are chords, there is one extent per chord,
    /// clipped to the master and carrying the loudest cluster velocity inside it. Without chords, the
    /// clusters are merged wherever their bottom note's pitch class stays the same.
    /// </summary>
    public static IReadOnlyList<SourceOnset> Spans(IReadOnlyList<NoteEvent> sourceNotes,
        IReadOnlyList<HarmonicSlot> chords, long lengthTicks)
    {
        var onsets = Onsets(sourceNotes, lengthTicks);
        if (onsets.Count == 0)
        {
            return Array.Empty<SourceOnset>();
        }

        if (chords.Count > 0)
        {
            return chords
                .Where(c => c.StartTick < lengthTicks && c.EndTick > 0)
                .OrderBy(c => c.StartTick)
                .Select(c =>
                {
                    // Chords are clipped to the master, so a chord starting before zero is counted
                    // from zero, and one overrunning the end stops at the length.
                    var start = Math.Max(0L, c.StartTick);
                    var end = Math.Min(lengthTicks, c.EndTick);
                    return new SourceOnset(start, end - start, VelocityIn(onsets, start, end));
                })
                .Where(s => s.DurationTicks > 0)
                .ToList();
        }

        return MergeByBottomNote(onsets, sourceNotes, lengthTicks);
    }

    /// <summary>
    /// A line's phrases. Clusters stay in one phrase until the gap between a cluster's sound ending and
    /// the next cluster's start reaches <paramref name="gapTicks"/>. A phrase ends where its last cluster's
    /// sound ends; the final phrase runs to the source's end.
    /// </summary>
    public static IReadOnlyList<SourceOnset> Phrases(IReadOnlyList<NoteEvent> sourceNotes, long lengthTicks, long gapTicks)
    {
        var onsets = Onsets(sourceNotes, lengthTicks);
        if (onsets.Count == 0)
        {
            return Array.Empty<SourceOnset>();
        }

        var phrases = new List<SourceOnset>();
        var phraseStart = onsets[0].StartTick;
        var phraseVelocity = onsets[0].Velocity;
        for (var i = 0; i < onsets.Count; i++)
        {
            phraseVelocity = Math.Max(phraseVelocity, onsets[i].Velocity);
            var last = i == onsets.Count - 1;
            var soundEnd = SoundEndAt(sourceNotes, onsets[i].StartTick);
            // The gap is measured from where this cluster's sound ends, not from its onset.
            // Overlapping notes give a negative gap, which always keeps the phrase going.
            var gapNext = last ? long.MaxValue : onsets[i + 1].StartTick - soundEnd;
            if (!last && gapNext < gapTicks)
            {
                continue;
            }

            // A phrase closed by a gap ends at its own sound's end, so silence before the next
            // phrase is left out. For example, with notes sounding until tick 900 and the next
            // starting at 1400 with a gap of 480, the phrase stops at 900.
            var end = Math.Min(last ? lengthTicks : soundEnd, lengthTicks);
            if (end > phraseStart)
            {
                phrases.Add(new SourceOnset(phraseStart, end - phraseStart, phraseVelocity));
            }

            if (last)
            {
                break;
            }

            // The phrase ends where its own sound does, the next one speaking from its own onset after that.
            phraseStart = onsets[i + 1].StartTick;
            phraseVelocity = onsets[i + 1].Velocity;
        }

        return phrases;
    }

    /// <summary>
    /// The latest end among the notes that start within the cluster window of a tick. Where no note
    /// starts there, it is the tick itself.
    /// </summary>
    private static long SoundEndAt(IReadOnlyList<NoteEvent> sourceNotes, long tick)
    {
        // A note is matched if its start lies within 60 ticks either side, so neighbouring
        // clusters closer than that can share notes.
        var sounding = sourceNotes.Where(n => Math.Abs(n.StartTick - tick) <= ClusterWindow).ToList();
        return sounding.Count == 0 ? tick : sounding.Max(n => n.EndTick);
    }

    /// <summary>
    /// Merges consecutive clusters that share the same bottom pitch class into one extent. Each extent
    /// ends where a cluster with a different bottom begins; the last one ends at the source's end.
    /// </summary>
    private static List<SourceOnset> MergeByBottomNote(IReadOnlyList<SourceOnset> onsets,
        IReadOnlyList<NoteEvent> sourceNotes, long lengthTicks)
    {
        var merged = new List<SourceOnset>();
        var start = onsets[0].StartTick;
        var velocity = onsets[0].Velocity;
        var bottom = BottomAt(sourceNotes, onsets[0].StartTick);
        // The loop runs one step past the last cluster so the final extent is flushed with the
        // master's length as its end.
        for (var i = 1; i <= onsets.Count; i++)
        {
            var last = i == onsets.Count;
            // The -1 sentinel cannot equal a real pitch class, since MidiNote % 12 is 0 to 11 for
            // non-negative notes.
            var nextBottom = last ? -1 : BottomAt(sourceNotes, onsets[i].StartTick);
            if (!last && nextBottom == bottom)
            {
                velocity = Math.Max(velocity, onsets[i].Velocity);
                continue;
            }

            var end = last ? lengthTicks : onsets[i].StartTick;
            if (end > start)
            {
                merged.Add(new SourceOnset(start, end - start, velocity));
            }

            if (last)
            {
                break;
            }

            start = onsets[i].StartTick;
            velocity = onsets[i].Velocity;
            bottom = nextBottom;
        }

        return merged;
    }

    /// <summary>
    /// The pitch class of the lowest note starting within the cluster window of a tick, or -1 where no
    /// note starts there.
    /// </summary>
    private static int BottomAt(IReadOnlyList<NoteEvent> sourceNotes, long tick)
    {
        var sounding = sourceNotes.Where(n => Math.Abs(n.StartTick - tick) <= ClusterWindow).ToList();
        return sounding.Count == 0 ? -1 : sounding.Min(n => n.MidiNote) % 12;
    }

    /// <summary>
    /// The loudest velocity among the clusters starting inside a half-open range, or 0.8 where none
    /// starts there.
    /// </summary>
    private static float VelocityIn(IReadOnlyList<SourceOnset> onsets, long start, long end)
    {
        var inRange = onsets.Where(o => o.StartTick >= start && o.StartTick < end).ToList();
        // A chord with no cluster starting inside it falls back to 0.8, so it still gets a span at
        // a fixed loudness.
        return inRange.Count == 0 ? 0.8f : inRange.Max(o => o.Velocity);
    }
}
