using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Generative.Selection;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;

namespace Tortarix.Generative.Counterpoint;

/// <summary>
/// Generate a counterpoint (bass) line from a melody and context. This is the core "melody analysis → bass
/// generation" component — chord-tone selection is embodied here as part of scoring.
/// </summary>
public sealed class CounterpointGenerator
{
    /// <summary>
    /// Generate a bass line for the given melody.
    /// </summary>
    /// <param name="melody">The master melody line.</param>
    /// <param name="context">Key, scale, progression, range.</param>
    /// <param name="options">Harmonic slots, divisor, temperature.</param>
    /// <param name="random">Seeded PRNG.</param>
    /// <returns>A sequence of bass notes.</returns>
    public IReadOnlyList<NoteEvent> Generate(
        IReadOnlyList<NoteEvent> melody,
        GenerationContext context,
        CounterpointOptions options,
        Random random)
    {
        if (melody.Count == 0)
        {
            return Array.Empty<NoteEvent>();
        }

        // Step 1: Materialize melody and strictly sort it
        var melodyList = melody.OrderBy(e => e.StartTick).ToList();
        var harmonicSlots = options.HarmonicSlots ?? Array.Empty<HarmonicSlot>();

        // Step 2: Determine beat positions based on rhythmic divisor
        var beatPositions = GetBeatPositions(melodyList, options.RhythmicDivisor, context.LengthTicks);
        if (beatPositions.Count == 0)
        {
            return Array.Empty<NoteEvent>();
        }

        // Step 3: Generate bass notes
        var result = new List<NoteEvent>();
        Note? previousBass = null;
        Note? previousMelody = null;
        int? previousInterval = null;

        foreach (var beat in beatPositions)
        {
            // Get melody pitch at this moment
            Note? melodyNote = GetMelodyNoteAt(melodyList, beat.Tick);

            // Get chord at this moment
            Theory.Harmonies.Chord? chord = HarmonicSlot.ActiveChordAt(harmonicSlots, beat.Tick);

            // Build candidate notes (chord tones + scale fallback)
            var candidates = BuildCandidates(chord, context, options.Voice);
            // With a chord whose tones all fall outside the range, this beat is skipped and the
            // previous bass is kept for voice leading.
            if (candidates.Count == 0)
            {
                continue;
            }

            // Step 4: Score every candidate
            var scores = new float[candidates.Count];
            for (int i = 0; i < candidates.Count; i++)
            {
                scores[i] = ScoreCandidate(
                    candidates[i],
                    melodyNote,
                    previousBass,
                    previousMelody,
                    previousInterval,
                    chord,
                    context.Scale);
            }

            // Step 5: Pick the winning note
            int chosenIndex = SoftmaxSelection.Pick(scores, options.Temperature, random);
            // SoftmaxSelection.Pick returns an index into scores, which always has the same length
            // as candidates.
            Note chosenNote = candidates[chosenIndex];

            // Step 6: Humanized velocity
            float velocity = 0.7f + (float)(random.NextDouble() * 0.1 - 0.05);

            // Emit
            result.Add(new NoteEvent(chosenNote, beat.Tick, beat.Duration, velocity));

            // Update tracking variables
            previousInterval = melodyNote is not null
                ? Math.Abs(melodyNote.Value.MidiNote - chosenNote.MidiNote) % 12
                : null;
            previousMelody = melodyNote;
            previousBass = chosenNote;
        }

        return result;
    }

    /// <summary>
    /// Build the candidate pitches: all in-range chord tones, or if chord is null fall back to scale degrees.
    /// </summary>
    private static List<Note> BuildCandidates(
        Theory.Harmonies.Chord? chord,
        GenerationContext context,
        CounterpointVoice voice)
    {
        var candidates = new List<Note>();

        if (chord is not null)
        {
            // Enumerate ALL in-range chord tones across the full voice range
            // Start one octave below low and end one octave above high so we cover the full range
            int octaveStart = (context.LowMidi / 12) - 1;
            int octaveEnd = (context.HighMidi / 12) + 1;

            var pitchClasses = chord.PitchClasses();
            for (int octave = octaveStart; octave <= octaveEnd; octave++)
            {
                foreach (var pitchClass in pitchClasses)
                {
                    var note = new Note(pitchClass, octave);
                    if (note.MidiNote >= context.LowMidi && note.MidiNote <= context.HighMidi)
                    {
                        candidates.Add(note);
                    }
                }
            }
        }
        else
        {
            // Fallback to in-range scale notes
            candidates.AddRange(context.ScaleNotesInRange());
        }

        return candidates;
    }

    /// <summary>
    /// Find the scale degree (1-7) of the given pitch in the scale; returns 1 as fallback.
    /// </summary>
    private static int FindScaleDegree(PitchClass pitch, Theory.Scales.Scale scale)
    {
        for (int degree = 1; degree <= scale.DegreeCount; degree++)
        {
            if (scale.GetDegree(degree) == pitch)
            {
                return degree;
            }
        }

        // Pitches outside the scale are reported as degree 1, so a move from degree 7 onto a
        // non-scale pitch still earns the leading-tone bonus.
        return 1;
    }

    /// <summary>
    /// Compute beat positions as (Tick, Duration) pairs based on rhythmic divisor.
    /// </summary>
    private static List<BeatPosition> GetBeatPositions(
        List<NoteEvent> melody,
        int divisor,
        long lengthTicks)
    {
        var beats = new List<BeatPosition>();
        // With the default divisor of 2 each beat is 960 ticks; a divisor of zero or less would
        // make this loop never advance.
        int beatDuration = 480 * divisor; // 480 ticks per quarter note
        long currentTick = 0;

        while (currentTick < lengthTicks)
        {
            // The last beat is truncated to the end of the piece; e.g. length 2000 with 960-tick
            // beats gives 0/960, 960/960, 1920/80.
            long durationLeft = Math.Min(beatDuration, lengthTicks - currentTick);
            beats.Add(new BeatPosition(currentTick, durationLeft));
            currentTick += beatDuration;
        }

        return beats;
    }

    /// <summary>
    /// Find the pitch sounding at or nearest before the given tick; ties broken by earliest.
    /// </summary>
    private static Note? GetMelodyNoteAt(List<NoteEvent> melody, long tick)
    {
        Note? nearestNote = null;
        long nearestDistance = long.MaxValue;

        foreach (var note in melody)
        {
            // Melody is sorted by start, so the first sounding note found is the earliest-starting
            // one.
            if (note.StartTick <= tick && note.EndTick > tick)
            {
                // Note sounds at this tick
                return note.Note;
            }

            // When nothing sounds, distance is measured both before and after the tick, and strict
            // < keeps the earliest on ties.
            long distance = Math.Abs(note.StartTick - tick);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearestNote = note.Note;
            }
        }

        return nearestNote;
    }

    /// <summary>
    /// Score a candidate bass pitch against all voice-leading and chord-tone rules.
    /// </summary>
    private static float ScoreCandidate(
        Note candidate,
        Note? melodyNote,
        Note? previousBass,
        Note? previousMelody,
        int? previousInterval,
        Theory.Harmonies.Chord? chord,
        Theory.Scales.Scale scale)
    {
        float score = 0f;

        // 1. Contrary motion (bonus or penalty)
        score += ScoreContraryMotion(candidate, melodyNote, previousBass, previousMelody);

        // 2. Parallel interval penalty (P5 and P8 only)
        score += ScoreParallelIntervalPenalty(candidate, melodyNote, previousInterval);

        // 3. Leading-tone / subdominant resolution
        score += ScoreTendencyResolution(candidate, previousBass, scale);

        // 4. Chord-tone affinity
        score += ScoreChordTone(candidate, chord);

        // 5. Smooth scalewise motion preference
        score += ScoreMotionShape(candidate, previousBass);

        return score;
    }

    /// <summary>Contrary motion bonus/penalty.</summary>
    private static float ScoreContraryMotion(
        Note candidate,
        Note? melodyNote,
        Note? previousBass,
        Note? previousMelody)
    {
        if (melodyNote is null || previousMelody is null || previousBass is null)
        {
            return 0f; // Neutral
        }

        int melodyDirection = Math.Sign(melodyNote.Value.MidiNote - previousMelody.Value.MidiNote);
        int bassDirection = Math.Sign(candidate.MidiNote - previousBass.Value.MidiNote);

        // If either is stationary, skip this factor
        if (melodyDirection == 0 || bassDirection == 0)
        {
            return 0f;
        }

        // Contrary motion is rewarded more strongly than similar motion is penalized.
        return melodyDirection != bassDirection ? 1.0f : -0.3f; // Contrary vs. similar/parallel
    }

    /// <summary>Parallel perfect interval penalty (P5/P8).</summary>
    private static float ScoreParallelIntervalPenalty(
        Note candidate,
        Note? melodyNote,
        int? previousInterval)
    {
        if (melodyNote is null || previousInterval is null)
        {
            return 0f;
        }

        // Uses the same mod-12 interval as previousInterval, so both sides of the comparison are
        // measured alike.
        int currentInterval = Math.Abs(melodyNote.Value.MidiNote - candidate.MidiNote) % 12;
        int lastInterval = previousInterval.Value;

        // Penalty applies only to P5 and P8 in parallel motion
        if (currentInterval == 7 && lastInterval == 7) // P5
        {
            return -1.0f;
        }

        if (currentInterval == 0 && lastInterval == 0) // P8
        {
            return -1.0f;
        }

        return 0f;
    }

    /// <summary>Leading-tone (7→1) and subdominant (4→3) resolution bonuses.</summary>
    private static float ScoreTendencyResolution(
        Note candidate,
        Note? previousBass,
        Theory.Scales.Scale scale)
    {
        if (previousBass is null)
        {
            return 0f;
        }

        int previousDegree = FindScaleDegree(previousBass.Value.Pitch, scale);
        int currentDegree = FindScaleDegree(candidate.Pitch, scale);

        // Leading-tone resolution: 7 → 1 (strong bonus)
        if (previousDegree == 7 && currentDegree == 1)
        {
            return 0.8f;
        }

        // Subdominant resolution: 4 → 3 (moderate bonus)
        if (previousDegree == 4 && currentDegree == 3)
        {
            return 0.6f;
        }

        return 0f;
    }

    /// <summary>Chord-tone affinity bonus.</summary>
    private static float ScoreChordTone(Note candidate, Theory.Harmonies.Chord? chord)
    {
        if (chord is null)
        {
            return 0f;
        }

        var pitchClasses = chord.PitchClasses();
        if (!pitchClasses.Contains(candidate.Pitch))
        {
            return 0f;
        }

        // Root is strongest; other tones are moderate
        return candidate.Pitch == chord.Root ? 0.5f : 0.3f;
    }

    /// <summary>Prefer repeats and smooth stepwise motion; penalize large leaps.</summary>
    private static float ScoreMotionShape(Note candidate, Note? previousBass)
    {
        if (previousBass is null)
        {
            return 0f;
        }

        int interval = Math.Abs(candidate.MidiNote - previousBass.Value.MidiNote);

        // Repeat or step (0-2 semitones): strong bonus
        if (interval <= 2)
        {
            return 0.4f;
        }

        // Large leap: penalty
        if (interval > 7)
        {
            return -0.2f;
        }

        return 0f;
    }

    /// <summary>
    /// Represents a beat position with tick and duration.
    /// </summary>
    private sealed record BeatPosition(long Tick, long Duration);
}
