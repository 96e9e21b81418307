/*
 * Builds a melody and its chord progression by walking the resolved form sections in order and
 * composing each one on its own. GenerateBoth takes the supplied chords or generates them, splits
 * the length into sections, and hands each section's chords and plan to ComposeSection.
 * ComposeSection seeds a motif, expands it through reweighted productions and passes the motif
 * instances to RenderInstances, which turns them into NoteEvents. For each onset, a scale ladder
 * of in-range MIDI notes is narrowed by a chord-tone gate, scored, and one pitch is drawn with
 * SoftmaxSelection. The previous pitch and interval reset at every section, so melodic memory
 * never crosses a section boundary.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Background;
using Tortarix.Generative.Motif;
using Tortarix.Generative.Selection;
using Tortarix.Genre;
using Tortarix.Genre.Model;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Composed;

/// <summary>
/// The continuous composed stream. Each form section expands a seed motif with the L-system grammar,
/// then picks a pitch for every onset from the scale ladder: strong-beat and long events are gated to
/// chord tones, and the survivors are scored against a tension curve and chosen by softmax.
/// </summary>
public sealed class ComposedMelodyGenerator : IMelodyGenerator
{
    /// <summary>
    /// Read by every step and never reassigned; Generate builds a second generator from a modified
    /// copy instead of changing these options.
    /// </summary>
    private readonly ComposedOptions _options;

    /// <summary>Initializes a new instance with the supplied options.</summary>
    /// <param name="options">Configuration shared by the composed pipeline.</param>
    public ComposedMelodyGenerator(ComposedOptions options)
    {
        this._options = options;
    }

    /// <summary>
    /// Satisfies <see cref="IMelodyGenerator"/> — generates melody for the context's length and
    /// MIDI range, falling back to the configured length when the context has none.
    /// </summary>
    public IReadOnlyList<NoteEvent> Generate(GenerationContext context, Random random)
    {
        // A non-positive context length falls back to the configured one: a context LengthTicks of
        // 0 with options at 7680 renders 7680 ticks. The MIDI range always comes from the context.
        ComposedMelodyGenerator sub = new(
            _options with
            {
                LengthTicks = context.LengthTicks > 0L ? context.LengthTicks : _options.LengthTicks,
                LowMidi = context.LowMidi,
                HighMidi = context.HighMidi,
            });
        // Only the melody is returned; the chord progression from GenerateBoth is dropped here.
        return sub.GenerateBoth(random).Notes;
    }

    /// <summary>
    /// Generates one full piece (or extended render) and returns both the composed chord progression and the
    /// melody rendered against it, so the caller can hear each alone before combining them. Each form
    /// section uses its plan from <see cref="ComposedOptions.Plan"/> when one is present.
    /// </summary>
    public ComposedResult GenerateBoth(Random random)
    {
        GenreProfile genre = _options.Genre;
        long length = _options.LengthTicks;
        // A zero or negative length returns empty chords and notes before any chord generation or
        // random draw.
        if (length <= 0L)
        {
            return new ComposedResult(
                ImmutableArray<HarmonicSlot>.Empty,
                ImmutableArray<NoteEvent>.Empty);
        }

        // Supplied chords are used unchanged; only a default or empty array triggers generation
        // over the full length.
        ImmutableArray<HarmonicSlot> chords = _options.Chords.IsDefaultOrEmpty
            ? new HarmonyGenerator(
                new HarmonyOptions
                {
                    Key = _options.Key,
                    LengthTicks = length,
                    Genre = genre,
                    Form = _options.Form,
                    TauHarmony = _options.TauHarmony,
                }).Generate(random)
            : _options.Chords;

        IReadOnlyList<FormSection> sections = FormResolver.Resolve(_options.Form, genre, length);
        List<NoteEvent> all = [];
        // One percussion field spans the whole piece and is queried later with absolute ticks.
        OnsetField percussion = new(_options.Layers.PercussionOnsets, length);
        long cursor = 0L;
        int sectionIndex = 0;
        foreach (FormSection section in sections)
        {
            if (cursor >= length)
            {
                break;
            }

            // The final section is cut to whatever length remains, so an 8-bar section with 3 bars
            // left gets 3 bars of ticks. Every earlier section has a whole number of bars, so each
            // section starts on a bar line.
            long sectionLength = Math.Min(section.Bars * SequencerClock.TicksPerBar, length - cursor);
            if (sectionLength <= 0L)
            {
                break;
            }

            // Chords are picked by start tick only, so a chord that begins before the section and
            // sounds into it is left out. A section in which no slot starts yields no notes.
            ImmutableArray<HarmonicSlot> sectionChords = ChordsInSection(chords, cursor, cursor + sectionLength);
            // The index counts only sections actually composed, and it matches the plan entry to
            // the position in the form.
            SectionPlan? plan = _options.Plan?.SectionAt(sectionIndex);
            IReadOnlyList<NoteEvent> sectionNotes = ComposeSection(
                section,
                plan,
                percussion,
                sectionChords,
                sectionStart: cursor,
                sectionLength: sectionLength,
                random: random);
            all.AddRange(sectionNotes);
            cursor += sectionLength;
            sectionIndex++;
        }

        // The full progression is returned, not just the chords that fell inside composed
        // sections.
        return new ComposedResult(chords, ImmutableCollectionsMarshal.AsImmutableArray(all.ToArray()));
    }

    private IReadOnlyList<NoteEvent> ComposeSection(
        FormSection section,
        SectionPlan? plan,
        OnsetField percussion,
        ImmutableArray<HarmonicSlot> chords,
        long sectionStart,
        long sectionLength,
        Random random)
    {
        MusicalKey key = _options.Key;
        // When the range holds no scale tone, or the section has no chords, the section stays
        // silent.
        List<int> ladder = BuildScaleLadder(key.Scale, _options.LowMidi, _options.HighMidi);
        if (ladder.Count == 0 || chords.IsDefaultOrEmpty)
        {
            return Array.Empty<NoteEvent>();
        }

        // Section-level motif content: the section's contour override wins over the plan's,
        // which wins over the genre's.
        ContourShape contour = section.ContourOverride ?? plan?.Contour ?? ResolveContour();
        // An explicit seed length wins. Otherwise the genre target is clamped to 3..7 and then
        // truncated, with 5 used when the target is missing or not positive: 4.8 gives 4, and 9.6
        // gives 7.
        int seedSteps = _options.SeedMotifSteps ?? (int)Math.Clamp(
            _options.Genre.TargetNoteCount is { } target && target > 0f ? target : 5f,
            3f,
            7f);
        // Rhythm weights come from the note-length bias first, then the genre's own weights, else
        // none.
        ImmutableArray<float> onsetWeights = _options.Genre.NoteLengthBias is { } bias
            ? bias.ToRhythmWeights()
            : _options.Genre.RhythmWeights.IsDefaultOrEmpty
                ? ImmutableArray<float>.Empty
                : _options.Genre.RhythmWeights;
        // Seed leaps are half the genre's maximum leap, never below 1: a maximum of 7 gives 3, and
        // a maximum of 1 gives 1.
        int seedLeap = Math.Max(1, _options.Genre.MaxLeapSemitones / 2);
        (PitchMotif seedMotif, RhythmicCell seedCell) =
            SeedMotif.Generate(contour, seedSteps, seedLeap, onsetWeights, random);
        ImmutableArray<MotifProduction> sectionProductions = _options.Productions.IsDefaultOrEmpty
            ? LSystemExpansion.DefaultProductions
            : _options.Productions;
        sectionProductions = AdjustProductionsForRepetition(sectionProductions, _options.Genre.PhraseRepetition);
        // Sections of up to four bars expand once; longer ones expand twice.
        int iterations = sectionLength <= SequencerClock.TicksPerBar * 4L ? 1 : 2;
        ImmutableArray<MotifInstance> instances = LSystemExpansion.Expand(
            seedMotif,
            seedCell,
            sectionProductions,
            iterations,
            _options.TauMelody,
            random);

        // A fresh scorer per section lets section overrides and plan tension shape the tension
        // curve.
        CandidateScorer scorer = BuildScorer(key.Scale, section, plan);
        return RenderInstances(
            instances,
            plan,
            percussion,
            chords,
            scorer,
            ladder,
            sectionStart,
            sectionLength,
            random);
    }

    /// <summary>Chords whose start falls inside <c>[start, end)</c>.</summary>
    private static ImmutableArray<HarmonicSlot> ChordsInSection(ImmutableArray<HarmonicSlot> chords, long start, long end)
    {
        // The range is half-open, so a chord starting exactly at the end belongs to the next
        // section.
        ImmutableArray<HarmonicSlot>.Builder builder = ImmutableArray.CreateBuilder<HarmonicSlot>();
        foreach (HarmonicSlot slot in chords)
        {
            if (slot.StartTick >= start && slot.StartTick < end)
            {
                builder.Add(slot);
            }
        }

        return builder.ToImmutable();
    }

    private List<NoteEvent> RenderInstances(
        ImmutableArray<MotifInstance> instances,
        SectionPlan? plan,
        OnsetField percussion,
        ImmutableArray<HarmonicSlot> chords,
        CandidateScorer scorer,
        IReadOnlyList<int> ladder,
        long sectionStart,
        long sectionLength,
        Random random)
    {
        List<NoteEvent> events = [];
        long sectionEnd = sectionStart + sectionLength;
        if (instances.Length == 0)
        {
            return events;
        }

        // The anchor sits 68% of the way up the ladder for a high register and halfway otherwise.
        // With 15 ladder notes that is index 10 (15 × 0.68 = 10.2) or index 7 (7.5 truncated).
        float registerFrac = plan?.DirectionRegister == RegisterBand.High ? 0.68f : 0.5f;
        int preferredAnchor = ladder[Math.Clamp((int)(ladder.Count * registerFrac), 0, ladder.Count - 1)];

        // Both values start empty at every section, so the first note of a section has no previous
        // pitch or interval.
        int? previousMidi = null;
        int? previousInterval = null;

        void EmitStep(long tick, long clippedDuration, int motifOffsetSteps)
        {
            // The chord lookup sees only this section's chords.
            Chord? active = HarmonicSlot.ActiveChordAt(chords, tick);
            int anchor = ChooseAnchor(active, ladder, preferredAnchor);
            // Strength is measured from the section start, which is always a bar line.
            int beatStrength = GetBeatStrength(tick - sectionStart);
            // The scorer treats downbeats and other beats (strength 0 or 1) as strong, while the
            // gate below forces chord tones only on downbeats or on long notes.
            SlotContext slotContext = new()
            {
                AnchorMidi = anchor,
                MotifOffsetSemitones = ApproxSemitonesFromScaleSteps(motifOffsetSteps),
                PreviousMidi = previousMidi,
                PreviousInterval = previousInterval,
                Chord = active,
                IsStrongBeat = beatStrength <= 1,
                PhrasePosition = sectionLength > 0L ? (double)(tick - sectionStart) / sectionLength : 0d,
            };
            CandidateGate.GateInputs gate = new(clippedDuration, beatStrength, active);
            IReadOnlyList<int> filtered = SurvivingLadder(ladder, gate);
            // When no ladder note is a chord tone, the full ladder is used, so every step still
            // emits a note.
            if (filtered.Count == 0)
            {
                filtered = ladder;
            }

            List<ScoredCandidate> scored = scorer.Score(filtered, slotContext);
            float[] logWeights = new float[scored.Count];
            for (int i = 0; i < scored.Count; i++)
            {
                logWeights[i] = scored[i].LogWeight;
            }

            // The same TauMelody that drove the motif expansion also sets the sharpness of this
            // pick.
            int pickIndex = SoftmaxSelection.Pick(logWeights.AsSpan(), _options.TauMelody, random);
            int midi = scored[pickIndex].Midi;

            float velocity = _options.Genre.BaseVelocity;
            // Busy percussion raises the velocity by 12%, capped at 1: a base of 0.8 becomes
            // 0.896.
            if (percussion.LoadAtTick(tick) >= 0.5f)
            {
                velocity = Math.Clamp(velocity * 1.12f, 0f, 1f);
            }

            events.Add(new NoteEvent(Note.FromMidi(midi), tick, clippedDuration, velocity));
            // The interval is the signed semitone step from the previous note, and it stays null
            // until two notes exist.
            previousInterval = previousMidi is { } prev ? midi - prev : null;
            previousMidi = midi;
        }

        if (_options.BarAlignedMotifs)
        {
            // Motif-bar rhythm: iterate motifs, not onsets. Each motif starts on a bar line and
            // spans the whole bars its cell needs, clipped to the section end.
            long barTicks = SequencerClock.TicksPerBar;
            long barStart = sectionStart;
            int barIndex = 0;
            while (barStart < sectionEnd)
            {
                // Instances are reused in a cycle, so bar-aligned mode fills the whole section
                // even when the expansion produced fewer motifs than bars. An empty motif leaves
                // one bar silent.
                MotifInstance instance = instances[barIndex % instances.Length];
                barIndex++;
                PitchMotif motif = instance.Motif;
                RhythmicCell cell = instance.Cell;
                if (motif.Count == 0 || cell.Count == 0)
                {
                    barStart += barTicks;
                    continue;
                }

                // This is a ceiling division: a cell of 1.5 bars takes 2 bars and leaves the rest
                // of the second bar silent. A zero-length cell still takes one bar.
                int barsAbsorbed = Math.Max(1, (int)((cell.TotalTicks + barTicks - 1L) / barTicks));
                long instanceEnd = Math.Min(barStart + (barsAbsorbed * barTicks), sectionEnd);
                long t = barStart;
                // Only offsets that have a matching duration are played; the longer of the motif
                // and the cell is cut.
                int emit = Math.Min(motif.Count, cell.Count);
                for (int i = 0; i < emit && t < instanceEnd; i++)
                {
                    long dur = Math.Min(cell.Durations[i], instanceEnd - t);
                    // A non-positive cell duration ends the motif early instead of being skipped.
                    if (dur <= 0L)
                    {
                        break;
                    }

                    EmitStep(t, dur, motif.Offsets[i]);
                    t += dur;
                }

                barStart = instanceEnd;
            }
        }
        else
        {
            // In this mode motifs are laid end to end with no bar alignment. Once the instances
            // run out, the rest of the section stays silent.
            long t = sectionStart;
            foreach (MotifInstance instance in instances)
            {
                if (t >= sectionEnd)
                {
                    break;
                }

                PitchMotif motif = instance.Motif;
                RhythmicCell cell = instance.Cell;
                if (motif.Count == 0 || cell.Count == 0)
                {
                    continue;
                }

                int emit = Math.Min(motif.Count, cell.Count);
                for (int i = 0; i < emit && t < sectionEnd; i++)
                {
                    long dur = Math.Min(cell.Durations[i], sectionEnd - t);
                    if (dur <= 0L)
                    {
                        break;
                    }

                    EmitStep(t, dur, motif.Offsets[i]);
                    t += dur;
                }
            }
        }

        return events;
    }

    /// <summary>Maps genre contour kind to a <see cref="ContourShape"/>.</summary>
    private ContourShape ResolveContour()
    {
        // Matching ignores case; a missing or unrecognised genre contour falls back to
        // DefaultContour.
        return (_options.Genre.Contour?.ToLowerInvariant()) switch
        {
            "ascending" => ContourShape.Rise,
            "descending" => ContourShape.Fall,
            "arch" => ContourShape.Arch,
            "wave" => ContourShape.Wave,
            "flat" => ContourShape.Plateau,
            _ => _options.DefaultContour,
        };
    }

    /// <summary>
    /// Builds the per-section scorer from the genre's phrase tension curve. The section's peak
    /// position and height overrides win; otherwise the plan's tension sets the height, then the defaults.
    /// </summary>
    private CandidateScorer BuildScorer(Scale scale, FormSection section, SectionPlan? plan)
    {
        ImmutableArray<float> sectionCurve = _options.Genre.DeriveTensionCurve(_options.Genre.PhraseTensionCurve);
        float peak = section.PeakPositionOverride ?? _options.PeakPosition;
        float height = section.PeakHeightOverride ?? plan?.Tension ?? _options.PeakHeight;
        TensionCurve curve = new(sectionCurve, peak, height);
        // The register cap follows the genre's maximum leap and is never below 1.
        int registerCapTones = Math.Max(1, _options.Genre.MaxLeapSemitones);
        return new CandidateScorer(
            scale,
            curve,
            _options.TensionSigma,
            _options.GapFillStrength,
            3,
            registerCapTones);
    }

    /// <summary>Scales relative weights of repeat-like vs develop-like productions by the genre's phrase repetition.</summary>
    private static ImmutableArray<MotifProduction> AdjustProductionsForRepetition(
        ImmutableArray<MotifProduction> productions,
        float? phraseRepetition)
    {
        // Without a repetition setting, production weights pass through unchanged.
        if (phraseRepetition is not { } save)
        {
            return productions;
        }

        save = Math.Clamp(save, 0f, 1f);
        ImmutableArray<MotifProduction>.Builder builder = ImmutableArray.CreateBuilder<MotifProduction>(productions.Length);
        foreach (MotifProduction production in productions)
        {
            int developOpCount = 0;
            int repeatOpCount = 0;
            foreach (MotifOperator operation in production.Operators)
            {
                // Identity and a zero transposition count as repeats; every other operator counts
                // as development.
                if (operation is MotifOperator.Identity ||
                    (operation is MotifOperator.Transpose transpose && transpose.K == 0))
                {
                    repeatOpCount++;
                    continue;
                }

                developOpCount++;
            }

            // A production with no operators gets zero for both shares and keeps only the 0.25
            // floor.
            float developShare = developOpCount / Math.Max(1f, developOpCount + repeatOpCount);
            float repeatShare = repeatOpCount / Math.Max(1f, developOpCount + repeatOpCount);

            // One repeat and one develop operator with repetition 0.8 give 0.5 × 0.8 + 0.5 × 0.2 +
            // 0.25 = 0.75. With repetition 1, a pure repeat scales by 1.25 and a pure develop by
            // 0.25, so the floor keeps develop productions from dropping to zero.
            float weight = production.Weight
                * (repeatShare * save + developShare * (1f - save) + 0.25f);
            builder.Add(production with { Weight = weight });
        }

        // MoveToImmutable needs the count to equal the capacity, which holds because exactly one
        // entry is added per production.
        return builder.MoveToImmutable();
    }

    /// <summary>
    /// The ladder runs upward and includes both range ends; later code relies on this ascending
    /// order.
    /// </summary>
    private static List<int> BuildScaleLadder(Scale scale, int lowMidi, int highMidi)
    {
        List<int> ladder = new(highMidi - lowMidi + 1);
        for (int midi = lowMidi; midi <= highMidi; midi++)
        {
            if (scale.Contains(MidiToPitchClass(midi)))
            {
                ladder.Add(midi);
            }
        }

        return ladder;
    }

    private static List<int> SurvivingLadder(IReadOnlyList<int> ladder, CandidateGate.GateInputs inputs)
    {
        List<int> result = new(ladder.Count);
        if (inputs.Chord is null)
        {
            result.AddRange(ladder);
            return result;
        }

        ImmutableArray<PitchClass> chordTones = inputs.Chord.PitchClasses();
        // Only the downbeat counts as strong here. A note of at least 960 ticks is gated on a
        // downbeat or beat, while a long off-beat note is not.
        bool strongBeat = inputs.BeatStrength == 0;
        bool longNote = inputs.DurationTicks >= 960L && !(inputs.BeatStrength > 1);
        if (!strongBeat && !longNote)
        {
            result.AddRange(ladder);
            return result;
        }

        // Dance rule: long or strong-beat events must land on chord tones.
        for (int i = 0; i < ladder.Count; i++)
        {
            if (chordTones.Contains(MidiToPitchClass(ladder[i])))
            {
                result.Add(ladder[i]);
            }
        }

        return result;
    }

    /// <summary>
    /// The anchor becomes the chord root nearest the preferred anchor. On a tie, the lower note
    /// wins because the ladder ascends and the comparison is strict. If no root lies in range, the
    /// preferred anchor stays.
    /// </summary>
    private static int ChooseAnchor(Chord? chord, IReadOnlyList<int> ladder, int preferredAnchor)
    {
        if (chord is null)
        {
            return preferredAnchor;
        }

        // Chord-sounding events prefer to sit on the chord root in the current register.
        int bestMidi = preferredAnchor;
        int bestDistance = int.MaxValue;
        foreach (int midi in ladder)
        {
            if (MidiToPitchClass(midi) == chord.Root)
            {
                int d = Math.Abs(midi - preferredAnchor);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    bestMidi = midi;
                }
            }
        }

        return bestMidi;
    }

    /// <summary>
    /// Translates a diatonic scale-step offset into an approximate semitone offset for the
    /// register-drift scoring term (treating one scale step as roughly one whole tone).
    /// </summary>
    private static int ApproxSemitonesFromScaleSteps(int scaleSteps) => scaleSteps * 2;

    private static int GetBeatStrength(long tickInBar)
    {
        // The beat length is a fixed 480 ticks and does not come from the clock.
        long beat = 480L;
        long tickInBarNormalized = tickInBar % SequencerClock.TicksPerBar;
        // A negative offset is wrapped into the bar, so ticks before the section start still get a
        // strength.
        if (tickInBarNormalized < 0L)
        {
            tickInBarNormalized += SequencerClock.TicksPerBar;
        }

        if (tickInBarNormalized == 0L)
        {
            return 0; // downbeat
        }

        if (tickInBarNormalized % beat == 0L)
        {
            return 1; // on the beat
        }

        // For example, a tick 720 past a bar line is not on a 480 beat but lands on a 240 half
        // beat, so it returns 2.
        if (tickInBarNormalized % (beat / 2L) == 0L)
        {
            return 2; // off-beat eighth
        }

        return 3; // sixteenth-grid
    }

    private static PitchClass MidiToPitchClass(int midi)
    {
        // Adding 12 before the second modulo keeps negative MIDI values in range: -1 maps to pitch
        // class 11.
        return (PitchClass)(((midi % 12) + 12) % 12);
    }
}
