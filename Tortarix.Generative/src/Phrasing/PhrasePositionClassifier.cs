/*
 * Tags notes as the start, middle or closure of a phrase. Classify places a tick offset within a
 * phrase measured in bars. ClassifyByGaps splits an ordered note list into phrases wherever the
 * silence between consecutive notes reaches one beat. It then runs Classify on each note relative
 * to its segment's start and length.
 */
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Phrasing;

public static class PhrasePositionClassifier
{
    public static readonly long DefaultPhraseLengthTicks =
        Tortarix.Sequencer.SequencerClock.TicksPerBar * 4;

    public static PhrasePosition Classify(long cursorTick, long phraseLengthTicks)
    {
        if (phraseLengthTicks <= 0)
        {
            return PhrasePosition.Middle;
        }

        // With a four-bar phrase, offsets in the first bar are Start, offsets in the last bar are
        // Closure, and the two bars between are Middle.
        long withinPhrase = cursorTick % phraseLengthTicks;
        long totalBars = Math.Max(1, phraseLengthTicks / Tortarix.Sequencer.SequencerClock.TicksPerBar);

        // A phrase one bar long or shorter is all Closure; a non-positive length was already
        // treated as Middle.
        if (totalBars == 1)
        {
            return PhrasePosition.Closure;
        }

        long endThreshold = phraseLengthTicks - Tortarix.Sequencer.SequencerClock.TicksPerBar;

        if (withinPhrase >= endThreshold)
        {
            return PhrasePosition.Closure;
        }

        if (withinPhrase < Tortarix.Sequencer.SequencerClock.TicksPerBar)
        {
            return PhrasePosition.Start;
        }

        return PhrasePosition.Middle;
    }

    public static IReadOnlyList<PhrasePosition> ClassifyByGaps(
        IReadOnlyList<NoteEvent> orderedNotes)
    {
        var result = new PhrasePosition[orderedNotes.Count];

        if (orderedNotes.Count == 0)
        {
            return result;
        }

        long gapThreshold = Tortarix.Sequencer.SequencerClock.TicksPerBeat;
        int phraseStart = 0;

        // The index runs one past the end so the final segment is classified without needing a
        // closing gap.
        for (int index = 1; index <= orderedNotes.Count; index++)
        {
            bool boundary =
                index == orderedNotes.Count
                || orderedNotes[index].StartTick - orderedNotes[index - 1].EndTick >= gapThreshold;

            if (!boundary)
            {
                continue;
            }

            ClassifySegment(orderedNotes, phraseStart, index, result);

            phraseStart = index;
        }

        return result;
    }

    private static void ClassifySegment(
        IReadOnlyList<NoteEvent> notes,
        int start,
        int end,
        PhrasePosition[] result)
    {
        long segmentStart = notes[start].StartTick;
        // Length runs from the first start to the last note's end, so a lone short note gives a
        // sub-bar length and therefore Closure.
        long segmentLength = notes[end - 1].EndTick - segmentStart;

        for (int index = start; index < end; index++)
        {
            result[index] = Classify(notes[index].StartTick - segmentStart, segmentLength);
        }
    }
}
