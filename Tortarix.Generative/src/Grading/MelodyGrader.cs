/*
 * Grades every note of a section against its key and chord chart, then splits the section into
 * phrases and flags phrase-level shape problems. Grade runs GradeNote once per note. GradeNote
 * returns chord tones directly and otherwise multiplies a harmonic-role term by FigureDetector's
 * excuse and resolution terms and a strong-beat penalty. PhraseSegmenter then produces phrase
 * ranges, and CollectPhraseFindings runs the apex, leap-recovery and cadence checks on each one.
 * The cadence check reads the finished grades. Note indices, grade indices and phrase ranges all
 * refer to the same ordered note list.
 */
namespace Tortarix.Generative.Grading;

using Tortarix.Generative.Groove;
using Tortarix.Generative.Phrasing;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

public static class MelodyGrader
{
    public static SectionGrade Grade(
        IReadOnlyList<NoteEvent> orderedNotes, MusicalKey key, IReadOnlyList<HarmonicSlot> chords, long sectionLengthTicks)
    {
        // An empty section still yields one phrase covering the whole length with zero notes, and
        // eligibility reports only whether a chart exists.
        if (orderedNotes.Count == 0)
        {
            return new SectionGrade(
                Array.Empty<NoteGrade>(),
                new[] { new PhraseRange(0, sectionLengthTicks, 0, 0, PhraseBoundarySource.SectionEdge) },
                Array.Empty<PhraseFinding>(),
                HarmonicAveragingEligible: chords.Count > 0);
        }

        // Without a chart or a key no figure can be judged. Every note gets a neutral 0.5, the
        // segmenter is skipped, and one section-edge phrase covers all notes with no findings.
        bool neutralAverage = chords.Count == 0 || key is null;
        var grades = new NoteGrade[orderedNotes.Count];

        if (neutralAverage)
        {
            for (int i = 0; i < orderedNotes.Count; i += 1)
            {
                grades[i] = new NoteGrade(
                    i, 0.5f, FigureLabel.ChordTone, GradeStatus.ChordToneOnly,
                    new NoteGradeFactors(0.5f, 0.0f, 0.0f, 0.0f));
            }

            return new SectionGrade(
                grades,
                new[] { new PhraseRange(0, sectionLengthTicks, 0, orderedNotes.Count, PhraseBoundarySource.SectionEdge) },
                Array.Empty<PhraseFinding>(),
                HarmonicAveragingEligible: false);
        }

        for (int i = 0; i < orderedNotes.Count; i += 1)
        {
            // The key is non-null here because the neutral path above returns whenever it is null.
            grades[i] = GradeNote(orderedNotes, i, key!, chords);
        }

        IReadOnlyList<PhraseRange> phrases = PhraseSegmenter.Segment(orderedNotes, chords, key!, 0, sectionLengthTicks);
        // Grades are filled in before findings are collected because the cadence check reads each
        // phrase's last grade.
        IReadOnlyList<PhraseFinding> findings = CollectPhraseFindings(orderedNotes, grades, phrases, chords);

        return new SectionGrade(grades, phrases, findings, HarmonicAveragingEligible: true);
    }

    private static NoteGrade GradeNote(IReadOnlyList<NoteEvent> notes, int i, MusicalKey key, IReadOnlyList<HarmonicSlot> chords)
    {
        NoteEvent note = notes[i];
        // The weight comes from the onset's sixteenth-step within the bar, and the 0.8 cut-off
        // matches the strong-beat test FigureDetector applies to the same value.
        float metric = MetricWeights.At(Quantiser.BarStep16(note.StartTick));
        bool strongBeat = metric >= 0.8f;

        Chord? chord = HarmonicSlot.ActiveChordAt(chords, note.StartTick);

        // A chord tone onset short-circuits the whole pipeline below: it needs
        // no figure to explain it.
        if (chord is not null && FigureDetector.IsChordTone(note.Note.Pitch, chord))
        {
            // A chord-tone onset gets a fixed 0.95 rather than the product of its reported
            // factors.
            return new NoteGrade(i, 0.95f, FigureLabel.ChordTone, GradeStatus.Excused,
                new NoteGradeFactors(1.0f, metric, 1.0f, 1.0f));
        }

        // With no active chord even a scale pitch keeps 0.25; with a chord, a scale pitch that is
        // not a chord tone gets 0.5 and a chromatic one 0.25.
        float harmonicRole = 0.25f;
        if (chord is not null)
        {
            harmonicRole = key.Scale.Contains(note.Note.Pitch) ? 0.5f : 0.25f;
        }

        FigureVerdict verdict = FigureDetector.Evaluate(notes, i, key, chords, metric);
        // Any Pending verdict is forced to a full resolution term, so a note waiting on its
        // successor is never marked down for it.
        float resolution = verdict.Status == GradeStatus.Pending ? 1.0f : verdict.ResolutionLookahead;
        float unexplainedStrongBeatMultiplier = verdict.Status == GradeStatus.Unexplained && strongBeat ? 0.5f : 1.0f;
        // For example, a scale pitch read as a resolved escape tone on a weak beat scores 0.5 ×
        // 0.6 × 1.0 × 1.0 = 0.3, and a resolved passing tone scores 0.5.
        float combined = harmonicRole * verdict.FigureExcuse * resolution * unexplainedStrongBeatMultiplier;
        combined = Math.Clamp(combined, 0.0f, 1.0f);

        return new NoteGrade(i, combined, verdict.Label, verdict.Status,
            new NoteGradeFactors(harmonicRole, metric, verdict.FigureExcuse, resolution));
    }

    private static IReadOnlyList<PhraseFinding> CollectPhraseFindings(
        IReadOnlyList<NoteEvent> orderedNotes, IReadOnlyList<NoteGrade> grades, IReadOnlyList<PhraseRange> phrases,
        IReadOnlyList<HarmonicSlot> chords)
    {
        var findings = new List<PhraseFinding>();

        for (int p = 0; p < phrases.Count; p += 1)
        {
            PhraseRange phrase = phrases[p];
            // A phrase with fewer than two notes has no interval, contour or approach to judge, so
            // it produces no findings.
            if (phrase.NoteEndIndexExclusive - phrase.NoteStartIndex < 2)
            {
                continue;
            }

            AddApexFinding(orderedNotes, phrase, p, findings);
            AddLeapRecoveryFindings(orderedNotes, phrase, p, findings);
            // Only the final phrase may end on a pending note without being judged, because only
            // there can the rest of the line still be missing.
            AddCadenceFinding(orderedNotes, grades, phrase, p, chords, findings, isLastPhrase: p == phrases.Count - 1);
        }

        return findings;
    }

    private static void AddApexFinding(
        IReadOnlyList<NoteEvent> notes, PhraseRange phrase, int phraseIndex, List<PhraseFinding> sink)
    {
        int maxPitch = int.MinValue;
        for (int n = phrase.NoteStartIndex; n < phrase.NoteEndIndexExclusive; n += 1)
        {
            if (notes[n].MidiNote > maxPitch)
            {
                maxPitch = notes[n].MidiNote;
            }
        }

        // The second pass counts the notes tied at the peak. With ties, singleApexIdx ends on the
        // last tied note, which is where the finding points.
        int atApex = 0;
        int singleApexIdx = phrase.NoteStartIndex;
        for (int n = phrase.NoteStartIndex; n < phrase.NoteEndIndexExclusive; n += 1)
        {
            if (notes[n].MidiNote == maxPitch)
            {
                atApex += 1;
                singleApexIdx = n;
            }
        }

        if (atApex > 1)
        {
            sink.Add(new PhraseFinding(PhraseFindingKind.WeakApex, singleApexIdx, phraseIndex, FindingConfidence.Low,
                "No single high point — several notes share the peak."));
            return;
        }

        // A lone peak anywhere strictly inside the phrase adds no finding.
        if (singleApexIdx == phrase.NoteStartIndex)
        {
            sink.Add(new PhraseFinding(PhraseFindingKind.WeakApex, singleApexIdx, phraseIndex, FindingConfidence.Low,
                "Peak is the first note — the phrase opens at its high point and only goes down."));
        }
        else if (singleApexIdx == phrase.NoteEndIndexExclusive - 1)
        {
            sink.Add(new PhraseFinding(PhraseFindingKind.WeakApex, singleApexIdx, phraseIndex, FindingConfidence.Low,
                "Peak is the last note — the phrase keeps climbing and doesn't ease off."));
        }
    }

    private static void AddLeapRecoveryFindings(
        IReadOnlyList<NoteEvent> notes, PhraseRange phrase, int phraseIndex, List<PhraseFinding> sink)
    {
        for (int n = phrase.NoteStartIndex; n < phrase.NoteEndIndexExclusive - 1; n += 1)
        {
            int interval = notes[n + 1].MidiNote - notes[n].MidiNote;
            // A leap is three or more semitones, the same threshold as FigureDetector.IsLeap.
            if (Math.Abs(interval) < 3)
            {
                continue;
            }

            int leapDirection = interval > 0 ? 1 : -1;
            bool recovered = false;

            // Scan the recovery window: the two notes after the leap, bounded
            // by the phrase's end.
            int windowEnd = Math.Min(phrase.NoteEndIndexExclusive, n + 3);
            // m takes n+1 and n+2, so the intervals n+1→n+2 and n+2→n+3 are tested. For example, a
            // rise from note 4 to note 5 is recovered if 5→6 or 6→7 falls by at most two
            // semitones.
            for (int m = n + 1; m < windowEnd; m += 1)
            {
                if (m + 1 >= phrase.NoteEndIndexExclusive)
                {
                    // Not enough notes left for a step-back — the phrase ended
                    // before the ear could close the leap.
                    break;
                }

                int recoveryInterval = notes[m + 1].MidiNote - notes[m].MidiNote;
                // A repeated pitch is skipped, but it still uses up one of the two window slots.
                if (recoveryInterval == 0)
                {
                    continue;
                }

                bool stepSize = Math.Abs(recoveryInterval) <= 2;
                bool oppositeDirection = (recoveryInterval > 0 ? 1 : -1) != leapDirection;
                if (stepSize && oppositeDirection)
                {
                    recovered = true;
                    break;
                }
            }

            if (!recovered)
            {
                // The finding points at the note the leap lands on, not the note it leaves from.
                sink.Add(new PhraseFinding(PhraseFindingKind.UnrecoveredLeap, n + 1, phraseIndex, FindingConfidence.Low,
                    "Big jump with no step-back — the ear wants the line to come back the other way."));
            }
        }
    }

    private static void AddCadenceFinding(
        IReadOnlyList<NoteEvent> notes, IReadOnlyList<NoteGrade> grades, PhraseRange phrase, int phraseIndex,
        IReadOnlyList<HarmonicSlot> chords, List<PhraseFinding> sink, bool isLastPhrase)
    {
        int lastIdx = phrase.NoteEndIndexExclusive - 1;
        // The grades array shares its indexing with the note list, so the phrase's last note index
        // selects its grade directly.
        NoteGrade lastGrade = grades[lastIdx];

        // A last phrase that ends mid-figure (the last note is still pending)
        // has nothing to judge yet.
        if (isLastPhrase && lastGrade.Status == GradeStatus.Pending)
        {
            return;
        }

        // A deliberate suspension is its own creative shape, not a closing-note
        // failure.
        if (lastGrade.Label == FigureLabel.Suspension)
        {
            return;
        }

        NoteEvent lastNote = notes[lastIdx];
        Chord? chord = HarmonicSlot.ActiveChordAt(chords, lastNote.StartTick);
        if (chord is null)
        {
            return; // No harmonic context at all - cadence cannot be judged at all.
        }

        // Membership is tested by pitch class, so the octave of the closing note does not matter.
        bool landsOnChordTone = FigureDetector.IsChordTone(lastNote.Note.Pitch, chord);

        if (!landsOnChordTone)
        {
            sink.Add(new PhraseFinding(PhraseFindingKind.WeakCadence, lastIdx, phraseIndex, FindingConfidence.Low,
                "Phrase ends on a note that doesn't belong to the chord — feels unresolved."));
        }
    }
}
