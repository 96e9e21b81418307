using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Generated;

/// <summary>
/// A sustained pad one octave below the master melody, held from one onset to the next — a
/// layer for body and weight.
/// </summary>
public sealed class SubPadRecipe : IGeneratedTrackRecipe
{
    /// <inheritdoc />
    public string Id => "sub-pad";

    /// <inheritdoc />
    public string DisplayName => "Sub pad";

    /// <inheritdoc />
    public string Description => "A held layer an octave below the master for body and weight.";

    /// <inheritdoc />
    public GeneratedTrackResult Generate(GeneratedTrackContext context)
        => GeneratedTrackResult.Of(SustainedDerivation.Build(context.MasterNotes, context.LengthTicks,
            semitoneOffset: -12, velocityScale: 0.55f, context.LowMidi, context.HighMidi));
}

/// <summary>
/// Shared helper: derives a sustained companion line from a master line by transposing it a fixed
/// semitone amount, duration-extending each note to the next master onset, and folding the result
/// back into a playable range.
/// </summary>
internal static class SustainedDerivation
{
    public static IReadOnlyList<NoteEvent> Build(
        IReadOnlyList<NoteEvent> masterNotes, long lengthTicks, int semitoneOffset, float velocityScale,
        int lowMidi, int highMidi)
    {
        if (masterNotes.Count == 0 || lengthTicks <= 0)
        {
            return Array.Empty<NoteEvent>();
        }

        // Grid of master onsets so each note holds until the next one arrives.
        var onsets = masterNotes.Select(n => n.StartTick).Where(t => t < lengthTicks).Distinct().OrderBy(t => t).ToList();
        var built = new List<NoteEvent>();
        foreach (var note in masterNotes)
        {
            if (note.StartTick >= lengthTicks)
            {
                continue;
            }

            // Notes that cannot be folded into range are dropped, not clamped, so the output may
            // have gaps.
            int midi = FoldIntoRange(note.MidiNote + semitoneOffset, lowMidi, highMidi);
            if (midi < 0)
            {
                continue;
            }

            // Each note holds until the next distinct master onset, or to lengthTicks if none
            // follows; e.g. onsets 0, 480, 960 with length 1200 give durations 480, 480, 240.
            long nextOnset = onsets.FirstOrDefault(t => t > note.StartTick, defaultValue: lengthTicks);
            long duration = nextOnset - note.StartTick;
            // Defensive: onsets are strictly later than StartTick, but a negative StartTick still
            // needs a guard against an empty or inverted span.
            if (duration <= 0)
            {
                continue;
            }

            // The floor of 0.05 keeps scaled-down notes audible; e.g. 0.6 × 0.55 = 0.33, but 0.05
            // × 0.55 is raised to 0.05.
            float velocity = Math.Clamp(note.Velocity * velocityScale, 0.05f, 1f);
            built.Add(new NoteEvent(Theory.Core.Note.FromMidi(midi), note.StartTick, duration, velocity));
        }

        // Master notes are not assumed sorted, so the result is sorted before returning.
        built.Sort();
        return built;
    }

    /// <summary>Shifts <paramref name="midi"/> by whole octaves so it sits within <c>[low,high]</c>; <c>-1</c> if it cannot.</summary>
    private static int FoldIntoRange(int midi, int low, int high)
    {
        // An inverted range can never hold a note, and also guards the loops below against an
        // empty target.
        if (high - low < 0)
        {
            return -1;
        }

        while (midi < low)
        {
            midi += 12;
        }

        while (midi > high)
        {
            midi -= 12;
        }

        // A range narrower than an octave can skip a pitch class entirely; e.g. 61 in [62,66]
        // becomes 73, then 61 again, and returns -1.
        return midi >= low && midi <= high ? midi : -1;
    }
}
