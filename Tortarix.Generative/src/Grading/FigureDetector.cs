namespace Tortarix.Generative.Grading;

using Tortarix.Generative.Phrasing;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

/// <summary>
/// Classifies a non-chord-tone note as a recognised melodic figure and returns its excuse and
/// resolution terms; checks run in a fixed order and the first match wins.
/// </summary>
public static class FigureDetector
{
    /// <summary>
    /// True only when both neighbours are in the scale and the note sits within two semitones of
    /// each of them.
    /// </summary>
    public static bool IsStepwiseContext(
        Scale scale, int prevMidi, PitchClass prevPitch,
        int currentMidi, int nextMidi, PitchClass nextPitch)
    {
        if (!scale.Contains(prevPitch) || !scale.Contains(nextPitch))
        {
            return false;
        }

        if (Math.Abs(currentMidi - prevMidi) > 2)
        {
            return false;
        }

        if (Math.Abs(currentMidi - nextMidi) > 2)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Expects notes ordered by onset; notes sharing an onset are skipped when finding neighbours,
    /// so chord-like stacks do not count as steps.
    /// </summary>
    public static FigureVerdict Evaluate(
        IReadOnlyList<NoteEvent> notes, int i, MusicalKey key,
        IReadOnlyList<HarmonicSlot> chords, float metricWeight)
    {
        NoteEvent note = notes[i];
        long onset = note.StartTick;
        Chord? chord = HarmonicSlot.ActiveChordAt(chords, onset);
        if (chord is null)
        {
            // Nothing is sounding here, so there is no harmonic context at all.
            return new FigureVerdict(false, FigureLabel.UnexplainedDissonance, 0.0f, 0.0f, GradeStatus.Unexplained);
        }

        // Either index may be -1 at the section's edges; every use below is guarded by a check on
        // it.
        int prevIdx = PrevNoteIndex(notes, i);
        int nextIdx = NextNoteIndex(notes, i);

        // ---- Suspension check (preparation and resolution are both clamped to
        // the section by construction, since both come from the note list itself).
        if (prevIdx >= 0 && nextIdx >= 0)
        {
            NoteEvent prev = notes[prevIdx];
            NoteEvent next = notes[nextIdx];
            Chord? prevChord = HarmonicSlot.ActiveChordAt(chords, prev.StartTick);
            // Record equality on Chord means a repeated chord across slots does not count as a
            // change, so no suspension is found there.
            if (prevChord is not null
                && prev.Note.Pitch == note.Note.Pitch // held pitch class
                && !prevChord.Equals(chord) // chord changed at this note
                && IsChordTone(next.Note.Pitch, chord) // resolution is a chord tone
                && IsStepDown(note.MidiNote, next.MidiNote)) // by descending step
            {
                return new FigureVerdict(true, FigureLabel.Suspension, 1.0f, 1.0f, GradeStatus.Excused);
            }
        }

        // ---- Anticipation (next chord change within one step, this pitch is
        // the *new* chord's tone, and evaluation moved early onto the old one).
        HarmonicSlot? nextSlot = HarmonicSlot.NextSlotAfter(chords, onset);
        // The window is 120 ticks inclusive; a slot starting exactly 120 ticks later still counts
        // as an anticipation.
        if (nextSlot is not null && nextSlot.Value.StartTick - onset <= 120)
        {
            if (IsChordTone(note.Note.Pitch, nextSlot.Value.Chord))
            {
                return new FigureVerdict(true, FigureLabel.Anticipation, 1.0f, 1.0f, GradeStatus.Excused);
            }
        }

        // ---- Need a successor for everything after this point; a note at the
        // very end of the section with no step-down available yet is pending,
        // not penalised (the rest may simply not have arrived).
        if (nextIdx < 0)
        {
            // Excuse 0 but resolution 1: the grader replaces resolution with 1 for Pending, so the
            // combined grade stays 0 anyway.
            return new FigureVerdict(false, FigureLabel.Pending, 0.0f, 1.0f, GradeStatus.Pending);
        }

        if (prevIdx < 0)
        {
            // No preceding note in the section to frame this against — the first
            // note has no approach, so nothing below can call it stepwise, leapt
            // or an appoggiatura.
            return new FigureVerdict(false, FigureLabel.UnexplainedDissonance, 0.0f, 0.0f, GradeStatus.Unexplained);
        }

        NoteEvent prevNote = notes[prevIdx];
        NoteEvent nextNote = notes[nextIdx];
        Scale scale = key.Scale;

        // Arrive and leave may be both stepwise and leap at once for out-of-scale pitches, since
        // the chromatic fallback in IsStepwise allows up to 2 semitones and IsLeap starts at 3;
        // they do not overlap, but both can be false for a repeated pitch.
        bool arriveStepwise = IsStepwise(scale, prevNote.MidiNote, note.MidiNote);
        bool arriveLeap = IsLeap(prevNote.MidiNote, note.MidiNote);
        bool leaveStepwise = IsStepwise(scale, note.MidiNote, nextNote.MidiNote);
        bool leaveLeap = IsLeap(note.MidiNote, nextNote.MidiNote);
        // This 0.8 threshold must stay equal to the one in MelodyGrader.GradeNote so the
        // strong-beat rules agree.
        bool strongBeat = metricWeight >= 0.8f; // downbeat or (for 4/4) its mid-point

        // ---- Appoggiatura: leapt *into* the note, held on a metrically strong
        // beat, then left by step; excused only when that step lands on a chord tone.
        if (arriveLeap && strongBeat && leaveStepwise)
        {
            if (IsChordTone(nextNote.Note.Pitch, chord))
            {
                return new FigureVerdict(true, FigureLabel.Appoggiatura, 1.0f, 1.0f, GradeStatus.Excused);
            }

            return new FigureVerdict(false, FigureLabel.Appoggiatura, 1.0f, 0.0f, GradeStatus.Unexplained);
        }

        // ---- Escape tone: reached by step on a weak beat, then left by a leap;
        // excused only when the leap lands on a chord tone.
        if (arriveStepwise && leaveLeap && !strongBeat)
        {
            if (IsChordTone(nextNote.Note.Pitch, chord))
            {
                // An escape tone is excused at a reduced 0.6 rather than 1.0.
                return new FigureVerdict(true, FigureLabel.EscapeTone, 0.6f, 1.0f, GradeStatus.Excused);
            }

            return new FigureVerdict(false, FigureLabel.EscapeTone, 0.0f, 0.0f, GradeStatus.Unexplained);
        }

        // ---- Passing tone / neighbour / changing tone: stepwise both ways.
        if (arriveStepwise && leaveStepwise)
        {
            // Direction is 0 only for a repeated pitch, which cannot occur here because IsStepwise
            // rejects equal pitches.
            int direction = note.MidiNote > prevNote.MidiNote ? 1 : note.MidiNote < prevNote.MidiNote ? -1 : 0;
            ChainResult chain = ScanChain(notes, chords, scale, i, nextIdx, direction);
            FigureLabel stepwiseLabel = chain.Reversed
                ? FigureLabel.ChangingTone
                : FigureLabel.PassingTone;

            if (chain.Resolved)
            {
                return new FigureVerdict(true, stepwiseLabel, 1.0f, 1.0f, GradeStatus.Excused);
            }

            return new FigureVerdict(false, stepwiseLabel, 1.0f, 0.0f, GradeStatus.Unexplained);
        }

        // ---- Unexplained and approached by a leap.
        if (arriveLeap)
        {
            return new FigureVerdict(false, FigureLabel.UnresolvedLeap, 0.0f, 0.0f, GradeStatus.Unexplained);
        }

        return new FigureVerdict(false, FigureLabel.UnexplainedDissonance, 0.0f, 0.0f, GradeStatus.Unexplained);
    }

    private readonly record struct ChainResult(bool Resolved, bool Reversed);

    /// <summary>
    /// Walks at most three notes after the candidate looking for a chord tone reached by steps; any
    /// gap in harmony or a non-step ends the scan unresolved.
    /// </summary>
    private static ChainResult ScanChain(
        IReadOnlyList<NoteEvent> notes, IReadOnlyList<HarmonicSlot> chords, Scale scale,
        int startIdx, int firstChainIdx, int stepInDir)
    {
        int anchor = notes[startIdx].MidiNote;
        int waypoint = anchor;
        int dir = stepInDir; // +1 ascending, -1 descending, 0 while still flat
        bool reversed = false;
        int cursor = firstChainIdx;
        for (int depth = 0; depth < 3 && cursor >= 0; cursor = NextNoteIndex(notes, cursor), depth++)
        {
            NoteEvent chainNote = notes[cursor];
            Chord? chainChord = HarmonicSlot.ActiveChordAt(chords, chainNote.StartTick);
            if (chainChord is null)
            {
                return new ChainResult(false, reversed);
            }

            if (!IsStepwise(scale, waypoint, chainNote.MidiNote))
            {
                return new ChainResult(false, reversed);
            }

            int chainStep = chainNote.MidiNote - waypoint;
            // A repeated pitch keeps the previous direction, so it neither sets nor breaks a
            // reversal.
            if (chainStep != 0)
            {
                int chainDir = chainStep > 0 ? 1 : -1;
                if (dir != 0 && chainDir != dir)
                {
                    reversed = true;
                }

                dir = chainDir;
            }

            if (IsChordTone(chainNote.Note.Pitch, chainChord))
            {
                // A resolution that lands too far from where the figure started does not count.
                if (Math.Abs(chainNote.MidiNote - anchor) > 4)
                {
                    return new ChainResult(false, reversed);
                }

                return new ChainResult(true, reversed);
            }

            waypoint = chainNote.MidiNote;
        }

        return new ChainResult(false, reversed);
    }

    /// <summary>
    ///     Whether two absolute pitches are a single scale step apart in either direction.
    /// </summary>
    public static bool IsStepwise(Scale scale, int fromMidi, int toMidi)
    {
        if (fromMidi == toMidi)
        {
            return false;
        }

        // Double modulo keeps negative MIDI values in 0–11, e.g. -1 maps to 11.
        PitchClass fromPc = (PitchClass)((fromMidi % 12 + 12) % 12);
        PitchClass toPc = (PitchClass)((toMidi % 12 + 12) % 12);
        int fromDeg = DegreeOf(scale, fromPc);
        int toDeg = DegreeOf(scale, toPc);
        // Degrees are 1-based and 0 means absent, so both pitches must be in the scale to use the
        // degree-based test.
        if (fromDeg > 0 && toDeg > 0)
        {
            return MelodyMovementClassifier.IsStepwise(fromDeg, toDeg, scale.DegreeCount);
        }

        // Pitches not in the scale at all (a chromatic excursion): a literal
        // semitone walk is the nearest meaningful notion of "one step" there.
        return Math.Abs(toMidi - fromMidi) <= 2;
    }

    /// <summary>
    ///     Whether the gap between two absolute pitches is three semitones or more.
    /// </summary>
    public static bool IsLeap(int fromMidi, int toMidi) => Math.Abs(toMidi - fromMidi) >= 3;

    /// <summary>
    ///     Whether <paramref name="toMidi" /> is a descending step below <paramref name="fromMidi" />.
    /// </summary>
    public static bool IsStepDown(int fromMidi, int toMidi) => toMidi < fromMidi && Math.Abs(toMidi - fromMidi) <= 2;

    /// <summary>
    ///     <paramref name="pitch" />'s scale degree (1-based), or <c>0</c> if it is not in the scale.
    /// </summary>
    public static int DegreeOf(Scale scale, PitchClass pitch)
    {
        for (int d = 1; d <= scale.DegreeCount; d++)
        {
            if (scale.GetDegree(d) == pitch)
            {
                return d;
            }
        }

        return 0;
    }

    /// <summary>
    ///     Whether <paramref name="pc" /> is one of <paramref name="chord" />'s members.
    /// </summary>
    public static bool IsChordTone(PitchClass pc, Chord chord)
    {
        foreach (PitchClass member in chord.PitchClasses())
        {
            if (member == pc)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     The previous note (started strictly earlier) within the same ordered list, or <c>-1</c>.
    /// </summary>
    public static int PrevNoteIndex(IReadOnlyList<NoteEvent> notes, int i)
    {
        long onset = notes[i].StartTick;
        // Walks backwards past every note sharing this onset, so a chord's other members are never
        // taken as the predecessor.
        for (int k = i - 1; k >= 0; k--)
        {
            if (notes[k].StartTick < onset)
            {
                return k;
            }
        }

        return -1;
    }

    /// <summary>
    ///     The next note (started strictly later) within the same ordered list, or <c>-1</c>.
    /// </summary>
    public static int NextNoteIndex(IReadOnlyList<NoteEvent> notes, int i)
    {
        long onset = notes[i].StartTick;
        for (int k = i + 1; k < notes.Count; k++)
        {
            if (notes[k].StartTick > onset)
            {
                return k;
            }
        }

        return -1;
    }
}
