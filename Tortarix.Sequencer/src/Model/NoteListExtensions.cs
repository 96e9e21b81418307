/*
 * Rewrites a note list in place, index by index, replacing each event with a modified record copy:
 * ShiftAll moves start ticks by a signed offset, and TransposeAll moves pitches by semitones.
 */
using System;
using System.Collections.Generic;

namespace Tortarix.Sequencer.Model;

internal static class NoteListExtensions
{
    public static void ShiftAll(this IList<NoteEvent> notes, long ticks)
    {
        for (var i = 0; i < notes.Count; i++)
        {
            var e = notes[i];
            notes[i] = e with { StartTick = e.StartTick + ticks };
        }
    }

    public static void TransposeAll(this IList<NoteEvent> notes, int semitones)
    {
        for (var i = 0; i < notes.Count; i++)
        {
            var e = notes[i];
            // Out-of-range pitches pin to the MIDI bounds instead of wrapping; for example, note
            // 120 transposed up 12 becomes 127.
            var newMidi = Math.Clamp(e.MidiNote + semitones, 0, 127);
            notes[i] = e with { Note = Theory.Core.Note.FromMidi(newMidi) };
        }
    }
}
