using Tortarix.Theory.Harmonies;

namespace Tortarix.Sequencer.Model;

/// <summary>
/// A track-level harmonic event: a <see cref="Chord"/> sounding from <see cref="StartTick"/>
/// for <see cref="DurationTicks"/> ticks. A track's progression is a list of these.
/// </summary>
public readonly record struct HarmonicSlot(Chord Chord, long StartTick, long DurationTicks)
{
    /// <summary>
    /// Exclusive end: a slot with StartTick 480 and DurationTicks 960 covers ticks 480 to 1439 and
    /// ends at 1440, so the next slot may start exactly on 1440.
    /// </summary>
    public long EndTick => StartTick + DurationTicks;

    /// <summary>
    /// The chord in effect at <paramref name="tick"/>: the slot whose [StartTick, EndTick)
    /// covers it, else null (a gap — silence).
    /// </summary>
    public static Chord? ActiveChordAt(IReadOnlyList<HarmonicSlot> progression, long tick)
    {
        // A linear scan that returns the first match in list order, so when slots overlap the
        // earlier entry wins. An empty list gives null.
        for (var i = 0; i < progression.Count; i++)
        {
            var slot = progression[i];
            if (tick >= slot.StartTick && tick < slot.EndTick)
                return slot.Chord;
        }

        return null;
    }

    /// <summary>
    /// The slot in effect at <paramref name="tick"/> ([StartTick, EndTick)), else null (a gap).
    /// </summary>
    public static HarmonicSlot? ActiveSlotAt(IReadOnlyList<HarmonicSlot> progression, long tick)
    {
        // Same first-match rule as ActiveChordAt, but it returns the whole slot so callers can
        // also read its start and end.
        for (var i = 0; i < progression.Count; i++)
        {
            var slot = progression[i];
            if (tick >= slot.StartTick && tick < slot.EndTick)
                return slot;
        }

        return null;
    }

    /// <summary>
    /// The first slot in the list that starts STRICTLY after <paramref name="tick"/>
    /// (slot start &gt; tick), else null.
    /// </summary>
    public static HarmonicSlot? NextSlotAfter(IReadOnlyList<HarmonicSlot> progression, long tick)
    {
        // Returns the first slot in list order whose start is after tick, so it is the next slot
        // in time only when the list is sorted by StartTick.
        for (var i = 0; i < progression.Count; i++)
        {
            if (progression[i].StartTick > tick)
                return progression[i];
        }

        return null;
    }
}
