namespace Tortarix.Generative;

using System.Collections.Immutable;
using Tortarix.Generative.Phrasing;
using Tortarix.Generative.Rules;
using Tortarix.Generative.Selection;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

/// <summary>
/// Options for <see cref="RuleBasedGenerator"/>.
/// </summary>
public sealed record RuleBasedOptions
{
    /// <summary>
    /// Chord progression as (tick offset, scale degree) pairs.
    /// Example: [(0, 1), (1920, 5), (3840, 1)] — I–V–I at bar boundaries.
    /// </summary>
    public ImmutableArray<(long TickOffset, int ScaleDegree)> ChordProgression { get; init; }
        = ImmutableArray<(long, int)>.Empty;

    /// <summary>Contour label for the melodic shape (informational; rules may refer to it).</summary>
    public string? Contour { get; init; }

    /// <summary>
    /// Harmonic plan from the materialiser. When set, supercedes
    /// <see cref="ChordProgression"/> (which stays as a back-compat fallback).
    /// </summary>
    public IReadOnlyList<HarmonicSlot>? HarmonicSlots { get; init; }

    /// <summary>
    /// Softmax temperature for candidate selection. Default 0.3 sharpens the
    /// distribution so musical decisions dominate over RNG; raise to inject
    /// more variety.
    /// </summary>
    public float Temperature { get; init; } = 0.3f;

    /// <summary>
    /// Phrase boundary plan. When set, the generator caps notes at each phrase
    /// end and biases cadence at phrase ends.
    /// </summary>
    public PhrasePlan? Phrasing { get; init; }

    /// <summary>
    /// Per-entry weights for the rhythm grid. When set, the generator picks
    /// durations by weight from <see cref="GenerationContext.RhythmGrid"/>
    /// instead of uniformly. Must be the same length as the grid.
    /// </summary>
    public ImmutableArray<float> RhythmWeights { get; init; } = ImmutableArray<float>.Empty;

    /// <summary>Rules to apply. When empty, <see cref="RuleBasedGenerator.DefaultRules"/> is used.</summary>
    public ImmutableArray<(IMelodyRule Rule, float Weight)> Rules { get; init; }
        = ImmutableArray<(IMelodyRule, float)>.Empty;

    /// <summary>Time signature used for beat strength and phrase boundaries.</summary>
    public string? TimeSignature { get; init; }
}

/// <summary>
/// Generates a melody by picking weighted durations and softmax-sampling pitches
/// scored against weighted <see cref="IMelodyRule"/>s. Deterministic for a given seed.
/// </summary>
public sealed class RuleBasedGenerator : IMelodyGenerator
{
    private readonly RuleBasedOptions _options;

    public RuleBasedGenerator(RuleBasedOptions? options = null)
    {
        this._options = options ?? new RuleBasedOptions();
    }

    /// <inheritdoc />
    public IReadOnlyList<NoteEvent> Generate(GenerationContext context, Random random)
    {
        var pitchPool = context.ScaleNotesInRange();
        if (pitchPool.Count == 0)
        {
            return Array.Empty<NoteEvent>();
        }

        // Default (uninitialised) and empty arrays both fall back to the built-in rule set.
        var rules = this._options.Rules.IsDefaultOrEmpty
            ? DefaultRules()
            : this._options.Rules;

        var chords = this.ResolveChords(context);

        var rhythmGrid = context.RhythmGrid;
        // Supplied weights are assumed to match the grid length; only absence is checked here.
        var durationWeights = this._options.RhythmWeights.IsDefaultOrEmpty
            ? WeightedSelection.CreateUniformWeights(rhythmGrid.Length)
            : this._options.RhythmWeights;

        // Build the phrase plan BEFORE picking durations so we can cap notes
        // at phrase ends from the very first union (otherwise the first union
        // may overshoot the first phrase end and skip all subsequent plan ticks).
        var plan = this._options.Phrasing;
        var phraseEnds = plan?.ComputePhraseEnds(context.LengthTicks, this._options.TimeSignature, this._options.HarmonicSlots)
            ?? ImmutableArray<long>.Empty;
        int unionIndex = 0;
        bool shouldSustainAtPhraseEnd = ChoosePhraseEndingIsSustain(plan, random);
        // Only the denominator is needed here; the numerator matters only for beat strength.
        var (_, denominator) = SequencerClock.ParseTimeSignature(this._options.TimeSignature);
        // Sustain budget: two of the time signature's note values. For 4/4
        // and 3/4 that's a half (960 ticks); for 6/8 and 12/8 a quarter
        // (2 eighths = 480 ticks). Scaling to denominator keeps sustains
        // comparable across meters.
        long sustainBudgetTicks = (SequencerClock.WholeNote / denominator) * 2L;

        var generatedNotes = new List<Note>();
        var events = new List<NoteEvent>();
        Note? previousNote = null;
        int? previousScaleDegree = null;
        int? leapSemitones = null;
        int consecutiveRepeats = 0;
        long currentTick = 0;

        while (currentTick < context.LengthTicks)
        {
            // Past the last planned phrase end, the whole generation length acts as the boundary,
            // so clipping and sustains still stop at the end.
            var phraseUnionEnd = unionIndex < phraseEnds.Length
                ? phraseEnds[unionIndex]
                : context.LengthTicks;

            long duration;
            // Sustain takes over only once the remaining distance to the boundary fits the budget;
            // otherwise normal durations are drawn and clipped.
            if (plan is not null && shouldSustainAtPhraseEnd && phraseUnionEnd - currentTick <= sustainBudgetTicks)
            {
                // Phrase-end sustain: hold a chord tone out so the next phrase
                // starts on a fresh downbeat. Budget scales with denominator so
                // 3/4 gets a half (960), 6/8 a quarter (480), etc.
                duration = phraseUnionEnd - currentTick;
            }
            else
            {
                duration = WeightedSelection.PickWeighted(rhythmGrid, durationWeights, random);
                if (plan is not null && currentTick + duration > phraseUnionEnd)
                {
                    // Clipping to the boundary makes the note end exactly on the phrase end, so
                    // atPhraseEnd becomes true and the boundary is never skipped.
                    duration = phraseUnionEnd - currentTick;
                }
            }

            // A zero or negative duration can happen when the tick is already at or past the
            // boundary; a note overrunning the total length ends generation instead of being
            // shortened.
            if (duration <= 0 || currentTick + duration > context.LengthTicks)
            {
                break;
            }

            // Uses >= so a note that lands exactly on the boundary counts as the phrase ending.
            bool atPhraseEnd = plan is not null && currentTick + duration >= phraseUnionEnd;

            var chord = GetChordAtTick(chords, currentTick);
            var beatStrength = this.GetBeatStrength(currentTick);

            var chordPitches = chord?.PitchClasses();
            var state = new MelodyState
            {
                PreviousNote = previousNote,
                PreviousScaleDegree = previousScaleDegree,
                LeapSemitones = leapSemitones,
                CurrentTick = currentTick,
                CurrentChord = chord,
                Scale = context.Scale,
                ConsecutiveRepeats = consecutiveRepeats,
                GeneratedNotes = generatedNotes,
                LengthTicks = context.LengthTicks,
                Contour = this._options.Contour,
            };

            // Hard candidate gate: take the survivor indices from the gate,
            // score only those, sample with softmax. If no pitches survive
            // the gate (degenerate rhythm + beat combination), fall back to
            // the nearest chord tone to the previous note.
            var survivorIndices = CandidateGate.SurvivingIndices(
                pitchPool,
                new CandidateGate.GateInputs(duration, beatStrength, chord));

            int chosenIndex;
            if (survivorIndices.Count == 0)
            {
                // The fallback bypasses scoring completely, so rules and cadence bias play no part
                // in this note.
                chosenIndex = CandidateGate.NearestChordToneIndex(pitchPool, previousNote, chord);
            }
            else
            {
                var scores = new float[survivorIndices.Count];
                for (int s = 0; s < survivorIndices.Count; s++)
                {
                    int idx = survivorIndices[s];
                    var note = pitchPool[idx];
                    var degree = FindScaleDegree(note.Pitch, context.Scale);
                    // Chord-tone tests compare pitch class only, so any octave of a chord pitch
                    // qualifies.
                    bool isChordTone = chordPitches.HasValue && chordPitches.Value.Contains(note.Pitch);

                    var candidate = new NoteCandidate(
                        Note: note,
                        ScaleDegree: degree,
                        DurationTicks: duration,
                        IsChordTone: isChordTone,
                        BeatStrength: beatStrength);

                    float ruleScore = 0f;
                    foreach (var (rule, weight) in rules)
                    {
                        ruleScore += rule.Score(candidate, state) * weight;
                    }

                    // Cadence bias applies only to chord tones; with no chord at this tick nothing
                    // is added.
                    if (atPhraseEnd && plan is not null && isChordTone)
                    {
                        // Cadence bias: reward any chord tone at phrase ends,
                        // the tonic most of all.
                        ruleScore += plan.CadenceBias;
                        if (degree == 1)
                        {
                            // Extra boost for tonic — perfect authentic cadence.
                            ruleScore += plan.CadenceBias * 0.5f;
                        }
                    }

                    scores[s] = ruleScore;
                }

                int pickedListIndex = SoftmaxSelection.Pick(scores.AsSpan(), this._options.Temperature, random);
                // Softmax picks a position in the survivor list; it is mapped back to an index in
                // the full pitch pool.
                chosenIndex = survivorIndices[pickedListIndex];
            }

            var chosenPitch = pitchPool[chosenIndex];
            var noteForVelocity = chosenPitch;
            float velocity = VaryVelocity(context.BaseVelocity, random);

            events.Add(new NoteEvent(noteForVelocity, currentTick, duration, velocity));

            if (previousNote.HasValue)
            {
                // Left null until two notes exist, so leap resolution has nothing to judge on the
                // second note.
                leapSemitones = noteForVelocity.MidiNote - previousNote.Value.MidiNote;
            }

            if (previousNote.HasValue && noteForVelocity.MidiNote == previousNote.Value.MidiNote)
            {
                consecutiveRepeats++;
            }
            else
            {
                consecutiveRepeats = 0;
            }

            // Pitches outside the scale are recorded as degree 1, which tendency rules then read
            // as the tonic.
            previousScaleDegree = FindScaleDegree(noteForVelocity.Pitch, context.Scale);
            previousNote = noteForVelocity;
            generatedNotes.Add(noteForVelocity);

            currentTick += duration;

            if (atPhraseEnd && plan is not null)
            {
                // Advance past the boundary and add a rest before the next phrase.
                currentTick += plan.EndingRestTicks;
                unionIndex++;
                // Re-roll whether the next phrase also sustains. plan defines the
                // probability via EndingStyle (Sustain/Rest force, otherwise 50/50).
                shouldSustainAtPhraseEnd = ChoosePhraseEndingIsSustain(plan, random);
            }
        }

        return events;
    }

    /// <summary>
    /// Decides whether the next phrase ends in a sustained chord tone (hold
    /// to boundary) or a rest (skip ahead). Driven by
    /// <see cref="PhrasePlan.EndingStyle"/>: Sustain / Rest are
    /// deterministic; any other style is a fair coin flip per phrase boundary.
    /// </summary>
    private static bool ChoosePhraseEndingIsSustain(PhrasePlan? plan, Random random)
    {
        if (plan is null)
        {
            return false;
        }

        return plan.EndingStyle switch
        {
            PhraseEndingStyle.Sustain => true,
            PhraseEndingStyle.Rest => false,
            _ => random.Next(2) == 0,
        };
    }

    /// <summary>
    /// Composable defaults — each rule pushes a different aspect of "melodic
    /// sense":
    /// <list type="bullet">
    ///   <item>Stepwise (1.0): default movement is a step.</item>
    ///   <item>Leap resolution (0.8): leaps without resolution sound broken.</item>
    ///   <item>Tendency tones (0.6): leading tones (scale degree 7) prefer the tonic
    ///         so melodies feel resolved instead of perpetually mid-flight.</item>
    ///   <item>Chord-tone emphasis (0.9): keeps notes consonant with whatever
    ///         harmony is playing.</item>
    ///   <item>Range (0.5): keeps melodies in a comfortable register
    ///         without dominating arc shape.</item>
    ///   <item>Repetition (0.7): consecutive identical pitches are
    ///         a non-decision; punish them so the melody keeps moving.</item>
    ///   <item>Contour (0.6): follows the requested melodic shape.</item>
    /// </list>
    /// </summary>
    public static ImmutableArray<(IMelodyRule Rule, float Weight)> DefaultRules() =>
    [
        (new StepwiseMotionRule(), 1.0f),
        (new LeapResolutionRule(), 0.8f),
        (new TendencyToneRule(), 0.6f),
        (new ChordToneEmphasisRule(), 0.9f),
        (new RangeConstraintRule(), 0.5f),
        (new RepetitionAvoidanceRule(), 0.7f),
        (new ContourRule(), 0.6f),
    ];

    private static int FindScaleDegree(PitchClass pitch, Scale scale)
    {
        for (int d = 1; d <= scale.DegreeCount; d++)
        {
            if (scale.GetDegree(d) == pitch)
            {
                return d;
            }
        }

        return 1;
    }

    private int GetBeatStrength(long tick)
    {
        var (numerator, denominator) = SequencerClock.ParseTimeSignature(this._options.TimeSignature);
        // Ticks per beat assume 1920 ticks per whole note: 480 for a quarter-note beat, 240 for an
        // eighth.
        long beatTicks = SequencerClock.WholeNote / denominator;
        long barTicks = beatTicks * numerator;
        long halfBeatTicks = beatTicks / 2;

        // 0 means downbeat, 1 another beat, 2 an off-beat half, 3 anything finer. A tick of 0 is
        // always a downbeat.
        if (tick % barTicks == 0)
        {
            return 0;
        }

        if (tick % beatTicks == 0)
        {
            return 1;
        }

        // halfBeatTicks becomes 0 when the denominator exceeds 960, and the modulo would then
        // throw.
        if (tick % halfBeatTicks == 0)
        {
            return 2;
        }

        return 3;
    }

    private static Chord? GetChordAtTick(
        ImmutableArray<(long TickOffset, Chord Chord)> chords,
        long tick)
    {
        if (chords.IsDefaultOrEmpty)
        {
            return null;
        }

        // Find the last chord whose offset <= tick.
        Chord? result = null;
        foreach (var (offset, chord) in chords)
        {
            // Assumes chords are sorted by offset; the early break would return an earlier chord
            // for out-of-order input.
            if (offset > tick)
            {
                break;
            }

            // A tick before the first chord's offset gets null, so there is no chord context
            // there.
            result = chord;
        }

        return result;
    }

    private ImmutableArray<(long TickOffset, Chord Chord)> ResolveChords(GenerationContext context)
    {
        // HarmonicSlots supercede ChordProgression — they're the materialiser's
        // currency. ChordProgression is kept for callers that haven't migrated.
        var slots = this._options.HarmonicSlots;
        if (slots is not null && slots.Count > 0)
        {
            var builder = ImmutableArray.CreateBuilder<(long, Chord)>(slots.Count);
            foreach (var s in slots)
            {
                builder.Add((s.StartTick, s.Chord));
            }

            return builder.MoveToImmutable();
        }

        // Degree-based progressions need a key to build triads; without one, no chords are used at
        // all.
        if (this._options.ChordProgression.IsDefaultOrEmpty || context.Key is null)
        {
            return ImmutableArray<(long, Chord)>.Empty;
        }

        var built = ImmutableArray.CreateBuilder<(long, Chord)>(this._options.ChordProgression.Length);
        foreach (var (offset, scaleDegree) in this._options.ChordProgression)
        {
            built.Add((offset, context.Key.Triad(scaleDegree)));
        }

        return built.MoveToImmutable();
    }

    private static float VaryVelocity(float baseVelocity, Random random)
    {
        // Uniform offset in [-0.08, 0.08], then clamped. Example: base 1.0 can only go down, to at
        // least 0.92.
        var variance = (float)(random.NextDouble() * 2.0 - 1.0) * 0.08f;
        return Math.Clamp(baseVelocity + variance, 0.05f, 1.0f);
    }
}
