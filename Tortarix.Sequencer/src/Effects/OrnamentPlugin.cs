/*
 * Expands each ornamented Note event into shorter notes: either a grace note followed by the main
 * note, or a main–upper–main mordent. Effects are matched by a running note index that counts Note
 * and NoteOn events, but only Note events are expanded. All other events pass through in their
 * original order.
 */
using System.Collections.Generic;
using Tortarix.Sequencer.Midi;

namespace Tortarix.Sequencer.Effects;

public sealed class OrnamentPlugin : IEffectPlugin
{
    private const long GraceNoteDuration = 60L;
    private const long MordentSubNoteDuration = 60L;

    public EffectStage Stage => EffectStage.Expand;
    public int Order => 5;

    public IReadOnlyList<MidiEvent> Apply(IReadOnlyList<MidiEvent> events, EffectLayer layer)
    {
        // With no effects at all, the input list is returned as is.
        if (!layer.HasEffects) return events;

        var ornamentByNote = new Dictionary<int, OrnamentEffect>();
        // Only the first OrnamentEffect per note is used; later ones are ignored.
        foreach (int noteIndex in layer.NoteIndices)
        {
            foreach (var effect in layer.Get(noteIndex, EffectStage.Expand))
            {
                if (effect is OrnamentEffect oe)
                {
                    ornamentByNote[noteIndex] = oe;
                    break;
                }
            }
        }

        if (ornamentByNote.Count == 0) return events;

        var result = new List<MidiEvent>(events.Count);

        // NoteOff and other events do not advance this index, so it must match the numbering used
        // when the effects were attached.
        int noteIdx = 0;
        foreach (var evt in events)
        {
            if (evt is MidiEvent.Note note)
            {
                if (ornamentByNote.TryGetValue(noteIdx, out var oe))
                    ExpandNote(result, note, oe);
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

    private static void ExpandGraceNote(List<MidiEvent> result, MidiEvent.Note note, OrnamentEffect oe)
    {
        // The grace note takes at most half the note. A 100-tick note gives a 50-tick grace. A
        // note of 0 or 1 tick is added unchanged.
        long graceDuration = System.Math.Min(GraceNoteDuration, note.DurationTicks / 2);
        if (graceDuration < 1)
        {
            result.Add(note);
            return;
        }

        // The pitch is clamped to the MIDI range 0–127, and the grace plays at 70% of the main
        // velocity.
        int grace = System.Math.Clamp(note.MidiNote + oe.IntervalSemitones, 0, 127);
        float graceVel = System.Math.Clamp(note.Velocity * 0.7f, 0.01f, 1f);

        result.Add(new MidiEvent.Note(note.Tick, grace, graceVel,
            graceDuration, note.Articulation));

        // The main note starts later by the grace length, so it still ends where it did. For
        // example, a note at 960 lasting 480 becomes a grace from 960 to 1020 and a main note at
        // 1020 lasting 420.
        result.Add(new MidiEvent.Note(note.Tick + graceDuration, note.MidiNote,
            note.Velocity, note.DurationTicks - graceDuration, note.Articulation));
    }

    private static void ExpandMordent(List<MidiEvent> result, MidiEvent.Note note, OrnamentEffect oe)
    {
        long totalDur = MordentSubNoteDuration * 3; // 180 ticks for the three sub-notes
        // Notes under 360 ticks cannot fit a mordent and fall back to a grace note.
        if (note.DurationTicks < totalDur * 2)
        {
            ExpandGraceNote(result, note, oe);
            return;
        }

        // The upper note plays at 85% of the main velocity, with its pitch clamped to 0–127.
        int upperNote = System.Math.Clamp(note.MidiNote + oe.IntervalSemitones, 0, 127);
        float upperVel = System.Math.Clamp(note.Velocity * 0.85f, 0.01f, 1f);

        // Main at T=0, upper at T+60, main at T+120
        result.Add(new MidiEvent.Note(note.Tick, note.MidiNote,
            note.Velocity, MordentSubNoteDuration, note.Articulation));

        result.Add(new MidiEvent.Note(note.Tick + MordentSubNoteDuration, upperNote,
            upperVel, MordentSubNoteDuration, note.Articulation));

        // The last main note runs to the original end. A 480-tick note splits into 60, 60 and 360
        // ticks.
        long remainingDur = note.DurationTicks - MordentSubNoteDuration * 2;
        result.Add(new MidiEvent.Note(note.Tick + MordentSubNoteDuration * 2, note.MidiNote,
            note.Velocity, remainingDur, note.Articulation));
    }

    private static void ExpandNote(List<MidiEvent> result, MidiEvent.Note note, OrnamentEffect oe)
    {
        switch (oe.Type)
        {
            case OrnamentType.GraceNote:
                ExpandGraceNote(result, note, oe);
                break;
            case OrnamentType.Mordent:
                ExpandMordent(result, note, oe);
                break;
            // Any other ornament type leaves the note unchanged.
            default:
                result.Add(note);
                break;
        }
    }
}
