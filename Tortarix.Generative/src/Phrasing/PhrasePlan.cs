/*
 * Describes how a melody splits into phrases and computes the ticks where each phrase ends, either
 * every few chord changes or at fixed multiples of a bar-based phrase length.
 */
using System.Collections.Immutable;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Phrasing;

public sealed record PhrasePlan
{
    public int BarsPerPhrase { get; init; } = 2;
    public bool AlignToChordChanges { get; init; } = true;
    public PhraseEndingStyle EndingStyle { get; init; } = PhraseEndingStyle.Mixed;
    public long EndingRestTicks { get; init; } = 240 * 2;
    public float CadenceBias { get; init; } = 0.5f;

    public ImmutableArray<long> ComputePhraseEnds(
        long lengthTicks,
        string timeSignature,
        IReadOnlyList<HarmonicSlot>? chords)
    {
        (int beats, int noteValue) = Tortarix.Sequencer.SequencerClock.ParseTimeSignature(timeSignature);

        // A bar is a whole note scaled by the time signature, e.g. 3/4 gives WholeNote*3/4;
        // BarsPerPhrase below 1 counts as 1.
        long barLen = Tortarix.Sequencer.SequencerClock.WholeNote * beats / noteValue;
        long phraseLen = barLen * Math.Max(1, BarsPerPhrase);

        ImmutableArray<long>.Builder ends = ImmutableArray.CreateBuilder<long>();

        if (AlignToChordChanges && chords is not null && chords.Count > 0)
        {
            int step = Math.Max(1, BarsPerPhrase);

            // Every step-th chord start ends a phrase: with step 2 and five chords, the starts of
            // chords at indices 2 and 4 are used.
            for (int index = step; index < chords.Count; index += step)
            {
                ends.Add(chords[index].StartTick);
            }
        }
        else
        {
            for (long t = phraseLen; t < lengthTicks; t += phraseLen)
            {
                ends.Add(t);
            }
        }

        // The total length is always the last entry, added only if it is not already there.
        if (ends.Count == 0 || ends[^1] != lengthTicks)
        {
            ends.Add(lengthTicks);
        }

        return ends.ToImmutable();
    }
}
