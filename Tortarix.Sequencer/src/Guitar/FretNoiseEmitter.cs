using System;
using System.Collections.Generic;

using Tortarix.Sequencer.Midi;

namespace Tortarix.Sequencer.Guitar;
using Articulation = Tortarix.Sequencer.Midi.Articulation;

/// <summary>
///     Emits tiny scratchy "fret noise" clips between notes to simulate a guitarist's
///     fingering movement. Real playing produces micro-noise every time a finger slides
///     to a new fret — this restores that character without needing audio samples of
///     finger scrapes.
///     <para>
///         Probability per note pair is rolled from a random source seeded by the caller,
///         so the same input and seed produce the same noise pattern run-to-run.
///     </para>
/// </summary>
public static class FretNoiseEmitter
{
    // ~60 ms at 480 PPQ / 120 BPM
    private const long NoiseDurationTicks = 60;

    // Only fire when there is a real "between-notes" gap
    private const long MinGapTicks = 120;

    // Baseline probability when no wide jump and no fast tempo. Higher = more noise.
    private const float BaseProbability = 0.15f;

    /// <summary>
    /// Returns the input list itself when fewer than two notes exist; otherwise a new list that
    /// holds every input event plus the added noise notes, re-sorted by tick.
    /// </summary>
    public static IReadOnlyList<MidiEvent> Process(IReadOnlyList<MidiEvent> events, int seed)
    {
        // Extract note events in order — we can't mutate the source list directly so we
        // build the output separately, inserting noise events at the right positions.
        var notes = new List<MidiEvent.Note>();
        foreach (var ev in events)
            if (ev is MidiEvent.Note n)
                notes.Add(n);

        // With zero or one note there is no pair to test, so the caller's list comes back
        // unchanged and no random value is drawn.
        if (notes.Count < 2)
            return events;

        // One draw happens per pair that passes the gap check, so adding or removing a wide gap
        // shifts every later roll for the same seed.
        var rng = new Random(seed);
        var output = new List<MidiEvent>(events);

        for (int i = 1; i < notes.Count; i++)
        {
            var prev = notes[i - 1];
            var curr = notes[i];

            // Gap runs from the end of the previous note to the start of the next; overlapping
            // notes give a negative gap and are skipped like short ones.
            var gap = curr.Tick - prev.EndTick;
            if (gap < MinGapTicks)
                continue;

            var probability = CalculateProbability(prev, curr);
            if (rng.NextSingle() >= probability)
                continue;

            // Place the noise in the middle of the gap.
            var noiseTick = prev.EndTick + gap / 2;
            // Velocity is 40% of the following note's, kept within 0.05–0.35
            var noiseVelocity = Math.Clamp(curr.Velocity * 0.4f, 0.05f, 0.35f);
            // Use the lower note of the pair so the noise sits low in the range
            var noiseNote = Math.Min(prev.MidiNote, curr.MidiNote);

            output.Add(new MidiEvent.Note(noiseTick, noiseNote, noiseVelocity, NoiseDurationTicks, Articulation.FretNoise));
        }

        // Re-sort by tick so noise events are interleaved correctly
        output.Sort((a, b) => a.Tick.CompareTo(b.Tick));
        return output;
    }

    /// <summary>
    /// Returns 0 for jumps of 2 semitones or less, so repeated or stepwise notes never get noise
    /// regardless of loudness.
    /// </summary>
    internal static float CalculateProbability(MidiEvent.Note prev, MidiEvent.Note curr)
    {
        // Narrow movement = barely worth noting
        var semitoneDistance = Math.Abs(curr.MidiNote - prev.MidiNote);
        if (semitoneDistance <= 2)
            return 0f;

        // Scale probability based on how large the jump is (3 semitones = baseline, 12 = max)
        // and how loud both notes are (louder playing = more noise)
        var jumpFactor = Math.Clamp((semitoneDistance - 2f) / 10f, 0f, 1f);
        // Average velocity above 0.3 scales linearly to 1 at 0.8; e.g. velocities 0.6 and 0.8 give
        // (0.7 - 0.3) / 0.5 = 0.8.
        var dynamicFactor = Math.Clamp((prev.Velocity + curr.Velocity) / 2f - 0.3f, 0f, 0.5f) / 0.5f;
        // Result stays within 0.15–0.5 for jumps of 3 or more; e.g. a 7-semitone jump with
        // dynamicFactor 0.8 gives 0.15 + 0.35 × 0.5 × 0.8 = 0.29.
        return BaseProbability + 0.35f * jumpFactor * dynamicFactor;
    }
}
