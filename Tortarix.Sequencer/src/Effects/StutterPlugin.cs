/*
 * Holds stutter parameters, the velocity curve math, and an Expand-stage plugin that replaces a
 * stuttered note with evenly spaced, gated repeats. Repeat velocities follow the chosen curve.
 * Notes are matched by a running index over Note and NoteOn events, and only Note events are
 * split.
 */
using System;
using System.Collections.Generic;
using Tortarix.Sequencer.Midi;

namespace Tortarix.Sequencer.Effects;

public sealed class StutterEffect : INoteEffect
{
    public float GatePercent { get; init; }
    public int Subdivisions { get; init; }
    public StutterVelocityCurve VelocityCurve { get; init; }
    public float VelocityDecay { get; init; }

    public string Source => "stutter";
    public EffectStage Stage => EffectStage.Expand;
}

public static class StutterMath
{
    /// <summary>
    /// t is the repeat's position from 0 to 1. With decay 0.3 and base 1, Linear ends at 0.7 and
    /// Exponential ends at 0.7³ ≈ 0.343. Ramp rises from 0.7 to 1. Results are clamped to 0.01–1.
    /// </summary>
    public static float BurstVelocity(float baseVelocity, float decay, StutterVelocityCurve curve, float t)
    {
        float vel = curve switch
        {
            StutterVelocityCurve.Linear => baseVelocity * (1f - decay * t),
            StutterVelocityCurve.Exponential => baseVelocity * MathF.Pow(1f - decay, t * 3f),
            StutterVelocityCurve.Ramp => baseVelocity * (1f - decay + decay * t),
            _ => baseVelocity
        };
        return Math.Clamp(vel, 0.01f, 1f);
    }
}

public sealed class StutterPlugin : IEffectPlugin
{
    public EffectStage Stage => EffectStage.Expand;
    public int Order => 10;

    public IReadOnlyList<MidiEvent> Apply(IReadOnlyList<MidiEvent> events, EffectLayer layer)
    {
        if (!layer.HasEffects) return events;

        var stutterByNote = new Dictionary<int, StutterEffect>();
        foreach (int noteIndex in layer.NoteIndices)
        {
            foreach (var effect in layer.Get(noteIndex, EffectStage.Expand))
            {
                if (effect is StutterEffect se)
                {
                    // The first StutterEffect for a note wins.
                    stutterByNote[noteIndex] = se;
                    break;
                }
            }
        }

        if (stutterByNote.Count == 0) return events;

        var result = new List<MidiEvent>(events.Count);

        int noteIdx = 0;
        foreach (var evt in events)
        {
            if (evt is MidiEvent.Note note)
            {
                // A subdivision count of 1 or less leaves the note whole and avoids dividing by
                // zero below.
                if (stutterByNote.TryGetValue(noteIdx, out var se) && se.Subdivisions > 1)
                    ExpandNote(result, note, se);
                else
                    result.Add(evt);
                noteIdx++;
            }
            else if (evt is MidiEvent.NoteOn)
            {
                result.Add(evt);
                noteIdx++;
            }
            else
            {
                result.Add(evt);
            }
        }

        return result;
    }

    private static void ExpandNote(List<MidiEvent> result, MidiEvent.Note note, StutterEffect se)
    {
        // Example: 480 ticks, 4 subdivisions and a gate of 0.8 give 120-tick slots with 96-tick
        // repeats. Max keeps each repeat at least one tick long, even when the note is shorter
        // than its subdivision count.
        long subDuration = note.DurationTicks / se.Subdivisions;
        long gateDuration = Math.Max(1, (long)(subDuration * se.GatePercent));

        for (int i = 0; i < se.Subdivisions; i++)
        {
            float t = se.Subdivisions > 1 ? (float)i / (se.Subdivisions - 1) : 0f;
            float vel = StutterMath.BurstVelocity(note.Velocity, se.VelocityDecay, se.VelocityCurve, t);

            // Repeats start at whole multiples of the slot. The last one also takes the remainder
            // of the division. For example, 500 ticks in 3 slots of 166 puts the last repeat at
            // +332 with 168 ticks gated to 134.
            long tick = note.Tick + i * subDuration;

            // Last burst is gated over the remaining note duration
            long dur = i == se.Subdivisions - 1
                ? Math.Max(1, (long)((note.DurationTicks - i * subDuration) * se.GatePercent))
                : gateDuration;

            result.Add(new MidiEvent.Note(tick, note.MidiNote, vel, dur, note.Articulation, note.Sound));
        }
    }
}
