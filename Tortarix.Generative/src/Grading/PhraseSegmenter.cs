using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Grading;

/// <summary>
/// Partitions a section's notes into musically coherent phrases at rest gaps,
/// agogic (long-note) boundaries, and cadential chord changes, then snaps
/// boundaries to the nearest bar line when tight. The phrase is the grading
/// unit.
///
/// Phrasing is a separate pass over the finished section and never
/// changes how many notes there are.
/// </summary>
public static class PhraseSegmenter
{
    /// <summary>
    /// A boundary tick paired with the signal that produced it. The source labels the phrase that
    /// starts at that tick, not the one that ends there.
    /// </summary>
    private readonly record struct Candidate(long Tick, PhraseBoundarySource Source);

    /// <summary>
    /// Splits a section's notes into phrase ranges. Always returns at least one
    /// phrase: the whole section, when there are no notes or no qualifying
    /// boundary signal.
    /// </summary>
    public static IReadOnlyList<PhraseRange> Segment(
        IReadOnlyList<NoteEvent> notes,
        IReadOnlyList<HarmonicSlot> chords,
        MusicalKey key,
        long sectionStartTick,
        long sectionEndTick)
    {
        // With no notes the single phrase has an empty note range, 0 to 0.
        if (notes.Count == 0)
        {
            return [new PhraseRange(sectionStartTick, sectionEndTick, 0, 0,
                                    PhraseBoundarySource.SectionEdge)];
        }

        List<Candidate> candidates = [];

        // Collection order doesn't matter, because the list is sorted by tick before merging.
        CollectRestSignals(notes, candidates);
        CollectAgogicSignals(notes, candidates);
        CollectCadenceSignals(notes, chords, key, candidates);

        // Sort by time; merge candidates within half a beat, keeping the
        // earlier so one noisy onset region can't produce a cluster of tiny
        // phrases.
        candidates.Sort(static (a, b) => a.Tick.CompareTo(b.Tick));
        List<Candidate> merged = MergeClose(candidates);
        // Merging works on raw onset ticks. Snapping happens afterwards, so the half-beat gap is
        // measured before any tick moves to a bar line.
        List<Candidate> snapped = SnapToBars(merged);
        return BuildRanges(notes, snapped, sectionStartTick, sectionEndTick);
    }

    /// <summary>
    /// A rest gap of at least one beat marks a candidate boundary at the onset
    /// of the note after it.
    /// </summary>
    private static void CollectRestSignals(
        IReadOnlyList<NoteEvent> notes, List<Candidate> sink)
    {
        for (int i = 0; i < notes.Count - 1; i++)
        {
            // Overlapping notes give a negative rest and never qualify.
            long rest = notes[i + 1].StartTick - notes[i].EndTick;
            if (rest >= SequencerClock.TicksPerBeat)
            {
                sink.Add(new Candidate
                {
                    Tick = notes[i + 1].StartTick,
                    Source = PhraseBoundarySource.RestGap,
                });
            }
        }
    }

    private const int MedianWindow = 8; // window for the local duration median

    /// <summary>
    /// A long note (at least twice the median duration of up to 8 neighbours)
    /// marks the end of the preceding phrase.
    /// </summary>
    private static void CollectAgogicSignals(
        IReadOnlyList<NoteEvent> notes, List<Candidate> sink)
    {
        const int half = MedianWindow / 2;
        // Holds up to four neighbours on each side. The note being tested is excluded.
        Span<long> window = stackalloc long[half * 2];
        // The last note is never tested because its boundary would need a following onset.
        for (int i = 0; i < notes.Count - 1; i++)
        {
            int lo = Math.Max(0, i - half);
            int hi = Math.Min(notes.Count - 1, i + half);
            int count = 0;
            for (int j = lo; j <= hi; j++)
            {
                if (j != i)
                    window[count++] = notes[j].DurationTicks;
            }
            if (count == 0) continue;
            window[..count].Sort();
            // For an even count this takes the upper middle. Sorted [120, 240, 480, 960] gives
            // 480.
            long median = window[count / 2];
            // A zero median would let every note qualify, so that window is skipped.
            if (median <= 0) continue;
            // With a median of 240, a note of 480 or more qualifies.
            if (notes[i].DurationTicks >= 2f * median)
            {
                sink.Add(new Candidate
                {
                    Tick = notes[i + 1].StartTick,
                    Source = PhraseBoundarySource.AgogicLongNote,
                });
            }
        }
    }

    /// <summary>
    /// A chord change into a root of the dominant or the tonic marks a
    /// cadential point: the phrase ends at that new root's onset.
    /// </summary>
    private static void CollectCadenceSignals(
        IReadOnlyList<NoteEvent> notes,
        IReadOnlyList<HarmonicSlot> chords,
        MusicalKey key,
        List<Candidate> sink)
    {
        if (chords.Count == 0 || key is null)
            return;

        PitchClass tonic = key.Scale.Root;
        PitchClass dominant = key.Scale.GetDegree(5);

        for (int i = 0; i < notes.Count - 1; i++)
        {
            var before = HarmonicSlot.ActiveChordAt(chords, notes[i].StartTick);
            var after = HarmonicSlot.ActiveChordAt(chords, notes[i + 1].StartTick);
            // Only a change between consecutive note onsets counts. Notes under an equal chord add
            // nothing.
            if (before is null || after is null || before.Equals(after))
                continue;
            PitchClass root = after.Root;
            if (root == tonic || root == dominant)
            {
                sink.Add(new Candidate
                {
                    Tick = notes[i + 1].StartTick,
                    Source = PhraseBoundarySource.CadenceChange,
                });
            }
        }
    }

    /// <summary>
    /// Two boundaries closer together than half a beat merge into one; the
    /// earlier survives.
    /// </summary>
    private static List<Candidate> MergeClose(List<Candidate> sorted)
    {
        long minGap = SequencerClock.TicksPerBeat / 2;
        List<Candidate> result = new(sorted.Count);
        foreach (var c in sorted)
        {
            // The gap is measured from the last kept candidate, not the last one seen. A chain of
            // closely spaced candidates still yields a boundary once it has drifted half a beat
            // from the survivor.
            if (result.Count > 0 && c.Tick - result[^1].Tick < minGap)
                continue;
            result.Add(c);
        }
        return result;
    }

    /// <summary>
    /// A boundary within one 16th note's distance of a bar line snaps onto it.
    /// </summary>
    private static List<Candidate> SnapToBars(List<Candidate> merged)
    {
        // The comparison below is inclusive, so a deviation of exactly this much still snaps.
        long snapWindow = SequencerClock.TicksPerBar / 16;
        List<Candidate> result = new(merged.Count);
        foreach (var c in merged)
        {
            var (barLine, deviation) = Quantiser.NearestBarLine(c.Tick);
            result.Add(System.Math.Abs(deviation) <= snapWindow
                ? new Candidate { Tick = barLine, Source = c.Source }
                : c);
        }
        return result;
    }

    /// <summary>
    /// Turns snapped boundary ticks into phrase ranges, each at least one bar
    /// long and holding at least one note; a candidate that would create a
    /// phrase shorter than that is absorbed into the previous phrase.
    /// </summary>
    private static IReadOnlyList<PhraseRange> BuildRanges(
        IReadOnlyList<NoteEvent> notes,
        List<Candidate> snapped,
        long sectionStartTick,
        long sectionEndTick)
    {
        List<PhraseRange> ranges = [];
        long minTicks = SequencerClock.TicksPerBar;

        long currentStart = sectionStartTick;
        // The first phrase is always labelled SectionEdge. Every later phrase takes the source of
        // the candidate that opened it.
        PhraseBoundarySource currentSource = PhraseBoundarySource.SectionEdge;
        int startNoteIndex = 0;

        foreach (var c in snapped)
        {
            // The minimum is measured from the last accepted boundary, so skipped candidates don't
            // move it.
            if (c.Tick - currentStart < minTicks) continue;          // too short a phrase
            // Candidates are sorted, so every later one sits no farther from the section end.
            if (sectionEndTick - c.Tick < minTicks) break;           // would leave the final phrase too short

            int endNoteIndex = startNoteIndex;
            // A note belongs to the phrase its onset falls in. The scan resumes where the previous
            // phrase stopped.
            while (endNoteIndex < notes.Count && notes[endNoteIndex].StartTick < c.Tick)
                endNoteIndex++;

            // The candidate is dropped and currentStart stays put. The next accepted boundary
            // extends the phrase back to it.
            if (endNoteIndex == startNoteIndex) continue; // no notes

            ranges.Add(new PhraseRange(
                currentStart, c.Tick,
                startNoteIndex, endNoteIndex,
                currentSource));

            currentStart = c.Tick;
            currentSource = c.Source;
            startNoteIndex = endNoteIndex;
        }

        // The final phrase always runs to the section end and takes every remaining note.
        ranges.Add(new PhraseRange(
            currentStart, sectionEndTick,
            startNoteIndex, notes.Count,
            currentSource));

        return ranges;
    }
}
