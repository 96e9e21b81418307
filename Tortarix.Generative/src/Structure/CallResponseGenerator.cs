using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Tortarix.Generative.Rules;
using Tortarix.Generative.Transforms;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Structure;

/// <summary>
/// Configuration options for call-and-response generation.
/// </summary>
public sealed record CallResponseOptions
{
    /// <summary>
    /// Melody generator used for the call (question) phrase.
    /// Defaults to a RuleBasedGenerator with an "arch" contour when <c>null</c>.
    /// </summary>
    public IMelodyGenerator? CallGenerator { get; init; } = null;

    /// <summary>
    /// Fraction of the total duration allocated to the call phrase.
    /// Clamped to [0.2, 0.8].
    /// </summary>
    public float CallSplit { get; init; } = 0.5f;

    /// <summary>
    /// Optional harmonic slots used for chord-tone locking on both phrases.
    /// When <c>null</c>, chord-tone locking is skipped regardless of the
    /// <see cref="LockResponseToChordTones"/> setting.
    /// </summary>
    public IReadOnlyList<HarmonicSlot>? HarmonicSlots { get; init; } = null;

    /// <summary>
    /// When <c>true</c>, the response phrase is locked to chord tones.
    /// Has no effect when <see cref="HarmonicSlots"/> is <c>null</c>.
    /// </summary>
    public bool LockResponseToChordTones { get; init; } = true;

    /// <summary>
    /// Contour used when auto-creating a response phrase generator.
    /// Expected values are "ascending", "descending", or "arch".
    /// </summary>
    public string ResponseContour { get; init; } = "descending";

    /// <summary>
    /// Melody generator used for the response phrase.
    /// When <c>null</c>, a response generator is auto-created using the response contour
    /// and the call's rhythm pattern.
    /// </summary>
    public IMelodyGenerator? ResponseGenerator { get; init; } = null;
}

/// <summary>
/// Generates two melodic phrases — a call phrase and a response phrase — that are
/// interlocked rhythmically and divided across the full duration.
///
/// 1. The call phrase is generated first and allocated CallSplit × LengthTicks.
/// 2. The response phrase is generated in the remaining (1 − CallSplit) × LengthTicks,
///    using a response generator (auto-created when none is supplied, copying the call's
///    rhythmic pattern).
/// 3. The response phrase is optionally locked to available harmonic slots via
///    ChordToneLockTransform.
/// </summary>
public sealed class CallResponseGenerator : IMelodyGenerator
{
    private readonly CallResponseOptions _options;

    public CallResponseGenerator(CallResponseOptions? options = null)
    {
        _options = options ?? new CallResponseOptions();
    }

    /// <summary>Generates the complete call-and-response melody.</summary>
    public IReadOnlyList<NoteEvent> Generate(GenerationContext context, Random random)
    {
        // Out-of-range splits are pulled into [0.2, 0.8], so each phrase always gets at least a
        // fifth of the length. For example, 0.95 becomes 0.8.
        var split = Math.Clamp(_options.CallSplit, 0.2f, 0.8f);

        // Compute phrase lengths before any allocations.
        var callLength = (long)(context.LengthTicks * split);
        var responseLength = context.LengthTicks - callLength;

        // --- 1. Call phrase ---
        var callContext = context with { LengthTicks = callLength };
        // A new default generator is built on every call, so changes to HarmonicSlots in the
        // options are always reflected.
        var callGen = _options.CallGenerator ?? CreateDefaultCallGenerator();
        var callNotes = callGen.Generate(callContext, random).ToList();

        if (callNotes.Count > 0)
        {
            ForceTensionNote(callNotes, context.Scale, context.LowMidi, context.HighMidi);
        }

        // --- 2. Response phrase ---
        var responseContext = context with { LengthTicks = responseLength };
        var responseGen = _options.ResponseGenerator ?? CreateResponseGenerator(callNotes);
        var responseNotes = responseGen.Generate(responseContext, random).ToList();

        if (responseNotes.Count > 0)
        {
            ForceResolutionNote(responseNotes, context.Scale, context.LowMidi, context.HighMidi);
        }

        // --- 3. Optional chord-tone locking on the response ---
        if (_options.LockResponseToChordTones
            && _options.HarmonicSlots is { Count: > 0 } slots)
        {
            var lockTransform = new ChordToneLockTransform();

            // Shift slot tick positions so that they are relative to the response
            // phrase's local time origin (tick 0 = start of the response section).
            var responseSlots = slots
                .Where(s => s.EndTick > callLength)
                .Select(s => new HarmonicSlot(
                    s.Chord,
                    StartTick:     Math.Max(0L, s.StartTick - callLength),
                    DurationTicks: s.EndTick - Math.Max(s.StartTick, callLength)))
                .ToList();

            // Locking only runs when at least one slot reaches into the response section.
            if (responseSlots.Count > 0)
            {
                // LengthTicks is the response length because both the notes and the slots are in
                // response-local time here.
                var transformContext = new TransformContext
                {
                    Scale       = context.Scale,
                    Progression = responseSlots,
                    LowMidi     = context.LowMidi,
                    HighMidi    = context.HighMidi,
                    LengthTicks = responseLength,
                };

                responseNotes = lockTransform.Apply(responseNotes, transformContext).ToList();
            }
        }

        // --- 4. Melodic closure: force tension → resolution across the cadential interval ---
        if (callNotes.Count > 0)
        {
            // The final call note is set again right before the penultimate is shaped, so that
            // ShapePenultimate always measures its approach against the tension target.
            ForceTensionNote(callNotes, context.Scale, context.LowMidi, context.HighMidi);
            ShapePenultimate(callNotes, context.Scale, context.LowMidi, context.HighMidi);
        }

        if (responseNotes.Count > 0)
        {
            // Chord-tone locking runs after the first resolution pass and may have moved the last
            // response note. This second pass puts the tonic back before the penultimate is shaped
            // toward it.
            ForceResolutionNote(responseNotes, context.Scale, context.LowMidi, context.HighMidi);
            ShapePenultimate(responseNotes, context.Scale, context.LowMidi, context.HighMidi);
        }

        // --- 5. Shift response notes by the call length and merge ---
        var shiftedResponse = responseNotes
            .Select(n =>
            {
                // The response was generated with tick 0 as its own start, so each start is offset
                // by callLength to place it after the call.
                return n with { StartTick = n.StartTick + callLength };
            })
            .ToList();

        // Call notes come first, then response notes, so the result is ordered by section.
        var result = new List<NoteEvent>(callNotes.Count + shiftedResponse.Count);
        result.AddRange(callNotes);
        result.AddRange(shiftedResponse);
        return result;
    }

    /// <summary>
    /// Generates a response phrase from an existing call phrase, extracting its rhythmic pattern
    /// and using the configured response contour. Useful for real-time use cases where callNotes
    /// are generated incrementally (e.g., by ImprovisationGenerator).
    /// </summary>
    public IReadOnlyList<NoteEvent> GenerateFromCall(
        IReadOnlyList<NoteEvent> callNotes,
        GenerationContext context,
        Random random)
    {
        var callList = callNotes.ToList();
        if (callList.Count == 0)
        {
            return Array.Empty<NoteEvent>();
        }

        // The call length comes from the latest note end, not the note count. Any gap after the
        // last call note is therefore not counted.
        var callLength = callList.Max(n => n.EndTick);
        var responseLength = context.LengthTicks - callLength;

        // When the call already fills the context, the notes come back in a new list with no
        // tension forcing and no response.
        if (responseLength <= 0)
        {
            return callList;
        }

        // Prepare the call phrase to end on a proper tension pitch (5th or 7th)
        // so the response phrase has a clear resolution target (the tonic).
        ForceTensionNote(callList, context.Scale, context.LowMidi, context.HighMidi);

        // Shape the penultimate call note so it approaches the tension target.
        ShapePenultimate(callList, context.Scale, context.LowMidi, context.HighMidi);

        var responseContext = context with { LengthTicks = responseLength };
        // The response rhythm is taken from the call after its final note is reforced. Only
        // durations are read, and those are left unchanged by the reforcing.
        var responseGen = _options.ResponseGenerator ?? CreateResponseGenerator(callList);
        var responseNotes = responseGen.Generate(responseContext, random).ToList();

        // Always force the final response note onto the root (resolution to the tonic).
        if (responseNotes.Count > 0)
        {
            ForceResolutionNote(responseNotes, context.Scale, context.LowMidi, context.HighMidi);

            // Shape the penultimate so it also shapes toward the resolution.
            ShapePenultimate(responseNotes, context.Scale, context.LowMidi, context.HighMidi);
        }

        var shiftedResponse = responseNotes
            .Select(n =>
            {
                return n with { StartTick = n.StartTick + callLength };
            })
            .ToList();

        var result = new List<NoteEvent>(callList.Count + shiftedResponse.Count);
        result.AddRange(callList);
        result.AddRange(shiftedResponse);
        return result;
    }

    // ---------------------------------------------------------------
    // Default generator factories
    // ---------------------------------------------------------------

    /// <summary>
    /// Creates the default call generator: RuleBasedGenerator with an arch contour,
    /// strong-beat-favored rhythm, and the rules provided by RuleBasedGenerator.DefaultRules().
    /// </summary>
    private IMelodyGenerator CreateDefaultCallGenerator()
    {
        const float defaultTemperature     = 0.3f;
        const float defaultSyncopationThreshold = 0.1f;
        const float defaultRestThreshold        = 0.8f;
        const float defaultStrongBeatWeight     = 1.00f;
        const float defaultWeakBeatWeight       = 0.30f;
        const float defaultOffsetBeatWeight     = 0.00f;

        // RhythmWeights holds five values. The fallback in ExtractRhythmPattern uses the same
        // five.
        var options = new RuleBasedOptions
        {
            HarmonicSlots = _options.HarmonicSlots,
            Rules         = RuleBasedGenerator.DefaultRules(),
            Contour       = "arch",
            Temperature   = defaultTemperature,
            RhythmWeights = [
                defaultSyncopationThreshold,
                defaultRestThreshold,
                defaultStrongBeatWeight,
                defaultWeakBeatWeight,
                defaultOffsetBeatWeight],
        };

        return new RuleBasedGenerator(options);
    }

    /// <summary>
    /// Creates a response generator that uses the response contour and mirrors the
    /// rhythmic pattern of the call.
    /// </summary>
    private IMelodyGenerator CreateResponseGenerator(List<NoteEvent> callNotes)
    {
        const float defaultTemperature          = 0.3f;

        // Derive rhythm pattern from the call notes.
        var rhythmWeights = ExtractRhythmPattern(callNotes);

        var options = new RuleBasedOptions
        {
            HarmonicSlots = _options.HarmonicSlots,
            Rules         = RuleBasedGenerator.DefaultRules(),
            Contour       = _options.ResponseContour,
            Temperature   = defaultTemperature,
            RhythmWeights = rhythmWeights,
        };

        return new RuleBasedGenerator(options);
    }

    /// <summary>
    /// Builds a normalized rhythm-weight array from the duration distribution of
    /// <paramref name="callNotes"/>. Each note is counted in the nearest of five
    /// duration buckets (120, 240, 480, 960 and 1920 ticks), and the counts are scaled
    /// so the most frequent bucket has weight 1. This biases generation toward the
    /// call's own durational flavour.
    /// </summary>
    private static ImmutableArray<float> ExtractRhythmPattern(List<NoteEvent> callNotes)
    {
        const float defaultSyncopationThreshold = 0.1f;
        const float defaultRestThreshold        = 0.8f;
        const float defaultStrongBeatWeight     = 1.00f;
        const float defaultWeakBeatWeight       = 0.30f;
        const float defaultOffsetBeatWeight     = 0.00f;

        // Generate can reach this with an empty call when the call generator returns nothing. In
        // that case the fixed five defaults are used instead of a derived pattern.
        if (callNotes.Count == 0)
        {
            return ImmutableArray.Create(
                defaultSyncopationThreshold,
                defaultRestThreshold,
                defaultStrongBeatWeight,
                defaultWeakBeatWeight,
                defaultOffsetBeatWeight);
        }

        // Duration buckets in ticks.
        long[] standardDurations = [120L, 240L, 480L, 960L, 1920L];
        var counts = new float[standardDurations.Length];

        foreach (var note in callNotes)
        {
            var bestIndex = 0;
            // Because the comparison below is strict, a duration that sits equally between two
            // buckets goes to the shorter one. For example, 360 counts as 240, not 480.
            var minDist   = Math.Abs(standardDurations[0] - note.DurationTicks);

            for (var i = 1; i < standardDurations.Length; i++)
            {
                var dist = Math.Abs(standardDurations[i] - note.DurationTicks);
                if (dist < minDist)
                {
                    minDist   = dist;
                    bestIndex = i;
                }
            }

            // Every note counts exactly once, so the counts add up to callNotes.Count.
            counts[bestIndex]++;
        }

        // Normalize to [0, 1].
        var max = counts.Max();
        if (max > 0f)
        {
            for (var i = 0; i < counts.Length; i++)
            {
                counts[i] /= max;
            }
        }

        return counts.ToImmutableArray();
    }

    // ---------------------------------------------------------------
    // Closure helpers
    // ---------------------------------------------------------------

    /// <summary>
    /// Overwrites the note at the end of <paramref name="notes"/> (the call's cadential anchor)
    /// with scale degree 5 (fifth) or degree 7 (seventh), each placed within the legal pitch
    /// range near the original note's octave. When both are available, the one closer to the
    /// original note's pitch wins, with ties going to the fifth.
    /// No-op when neither fits the range or the chosen note equals the original.
    /// </summary>
    private static void ForceTensionNote(
        List<NoteEvent> notes, Scale scale, int lowMidi, int highMidi)
    {
        // Precondition: notes is non-empty. Every caller checks the count before calling.
        var lastIndex = notes.Count - 1;
        var last      = notes[lastIndex];

        var fifthPitch = scale.GetDegree(5);
        var seventhPitch = scale.GetDegree(7);

        var fifthNote    = FindClosestInRange(fifthPitch, last.Note.Octave, lowMidi, highMidi);
        var seventhNote  = FindClosestInRange(seventhPitch, last.Note.Octave, lowMidi, highMidi);

        Note? bestNote = null;

        // Distances are compared only when both candidates fit the range. Otherwise whichever one
        // exists is used.
        if (fifthNote is { } f && seventhNote is { } s)
        {
            var fifthDist  = Math.Abs(f.MidiNote - last.MidiNote);
            var seventhDist = Math.Abs(s.MidiNote - last.MidiNote);
            // With <=, equal distances go to the fifth.
            bestNote = fifthDist <= seventhDist ? fifthNote : seventhNote;
        }
        else
        {
            bestNote = fifthNote ?? seventhNote;
        }

        // The event is replaced with a copy whose Note changes. Timing and the other fields are
        // kept.
        if (bestNote is { } targetNote && !targetNote.Equals(last.Note))
        {
            notes[lastIndex] = last with { Note = targetNote };
        }
    }

    /// <summary>
    /// Overwrites the note at the end of <paramref name="notes"/> (the response's cadential anchor)
    /// with scale degree 1 (tonic) within the legal pitch range, preferring the original octave.
    /// No-op when no tonic fits the range or the chosen tonic equals the original note.
    /// </summary>
    private static void ForceResolutionNote(
        List<NoteEvent> notes, Scale scale, int lowMidi, int highMidi)
    {
        var lastIndex   = notes.Count - 1;
        var last        = notes[lastIndex];
        // The search starts from the last note's octave so the tonic lands close to where the
        // phrase already ended.
        var preferredOct = last.Note.Octave;

        var tonicPitch = scale.GetDegree(1);
        Note? tonicNote = FindClosestInRange(tonicPitch, preferredOct, lowMidi, highMidi);

        // When no tonic fits inside [lowMidi, highMidi], the last note is left as it is.
        if (tonicNote is { } target && !target.Equals(last.Note))
        {
            notes[lastIndex] = last with { Note = target };
        }
    }

    /// <summary>
    /// Searches for a note on <paramref name="pitch"/> within the range
    /// [<paramref name="lowMidi"/>, <paramref name="highMidi"/>], preferring the
    /// octave closest to <paramref name="preferredOctave"/>. Returns <c>null</c>
    /// when no suitable note exists within the range.
    /// </summary>
    private static Note? FindClosestInRange(
        PitchClass pitch, int preferredOctave, int lowMidi, int highMidi)
    {
        // Octaves are tried outward from the preferred one, in the order +0, +0, +1, −1, +2, −2
        // and so on up to ±4. At each distance the higher octave wins, and null is returned when
        // nothing fits within four octaves.
        const int octaveSearchSpan = 4;
        for (var delta = 0; delta <= octaveSearchSpan; delta++)
        {
            foreach (var octave in new[] { preferredOctave + delta, preferredOctave - delta })
            {
                var candidate = new Note(pitch, octave);
                var midi = candidate.MidiNote;
                // Both bounds are inclusive.
                if (midi >= lowMidi && midi <= highMidi)
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    // ---------------------------------------------------------------
    // Cadential closure shaping
    // ---------------------------------------------------------------

    /// <summary>
    /// Returns the 1-based scale degree of <paramref name="pitch"/> in
    /// <paramref name="scale"/>, or 0 when the pitch is not in the scale.
    /// </summary>
    private static int ScaleDegreeOf(Scale scale, PitchClass pitch)
    {
        // Degrees are 1-based, and the first matching degree is returned.
        for (var d = 1; d <= scale.DegreeCount; d++)
        {
            if (scale.GetDegree(d) == pitch)
            {
                return d;
            }
        }

        return 0;
    }

    /// <summary>
    /// Shapes the second-to-last note ("penultimate") into a step approach to the final note.
    /// <para>
    /// The penultimate is replaced by the scale degree adjacent to the final note's degree,
    /// on the side where the penultimate currently lies: one degree above when the penultimate
    /// is higher than the final note, otherwise one degree below. The octave closest to the
    /// final note is chosen, and the replacement is only made when it is nearer to the final
    /// note than the original penultimate was.
    /// No action is taken when <paramref name="notes"/> has fewer than two elements, the
    /// penultimate is already within four semitones of the final note, or the final note
    /// is not in the scale.</para>
    /// </summary>
    private static void ShapePenultimate(
        List<NoteEvent> notes, Scale scale, int lowMidi, int highMidi)
    {
        if (notes.Count < 2)
        {
            return;
        }

        var last = notes[notes.Count - 1];
        var penultimate = notes[notes.Count - 2];

        // This distance is in semitones, not scale degrees, so the threshold of 4 covers up to a
        // major third.
        var intervalDegrees = Math.Abs(penultimate.MidiNote - last.MidiNote);
        if (intervalDegrees <= 4)
        {
            return; // already within four semitones — no shaping needed
        }

        var finalDegree = ScaleDegreeOf(scale, last.Note.Pitch);
        if (finalDegree == 0)
        {
            return; // final note not in scale — nothing to shape
        }

        // Approach the final note from the side the penultimate currently lies on.
        var approachEffectiveDegree = penultimate.MidiNote > last.MidiNote
            ? finalDegree + 1
            : finalDegree - 1;
        // Stepping below degree 1 wraps to the top degree of the scale. For example, approaching a
        // tonic from below uses degree DegreeCount.
        if (approachEffectiveDegree < 1)
        {
            approachEffectiveDegree += scale.DegreeCount;
        }

        var approachPitch = scale.GetDegree(approachEffectiveDegree);
        Note? bestCandidate = null;
        var bestDist = int.MaxValue;

        // The final note's own octave is tried first. Because the comparison below is strict, ties
        // keep the earliest candidate.
        foreach (var octave in new[] { last.Note.Octave, last.Note.Octave - 1, last.Note.Octave + 1 })
        {
            var candidate = FindClosestInRange(approachPitch, octave, lowMidi, highMidi);
            if (candidate is { } c)
            {
                var dist = Math.Abs(c.MidiNote - last.MidiNote);
                // dist < intervalDegrees means the replacement is always strictly closer to the
                // final note than the original penultimate was. For example, with the final note
                // at MIDI 60 and the penultimate at 72, a candidate two semitones away replaces
                // it.
                if (dist < bestDist && dist < intervalDegrees)
                {
                    bestDist = dist;
                    bestCandidate = c;
                }
            }
        }

        if (bestCandidate is { } targetNote)
        {
            // Only the pitch changes. The penultimate keeps its timing.
            notes[notes.Count - 2] = penultimate with { Note = targetNote };
        }
    }
}
