using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;

namespace Tortarix.Sequencer.Midi;

/// <summary>
/// Turns timestamped MIDI note-on/note-off messages into a destination track's note events.
/// Pure scheduled-event logic with no I/O: keyed by MIDI note number, last note-on wins should
/// the same pitch arrive a second time before its first note-off.
/// </summary>
public sealed class GeneratedMidiNoteBuilder
{
    /// <summary>
    /// One open note per MIDI pitch; a second note-on for the same pitch replaces the first, whose
    /// start is lost.
    /// </summary>
    private readonly Dictionary<int, PendingNote> _pending = [];
    private readonly long _minDurationTicks;

    /// <summary>
    /// Floored at 1 so no built note has zero or negative length; 0 or -5 both become 1.
    /// </summary>
    public GeneratedMidiNoteBuilder(long minDurationTicks = 1) =>
        _minDurationTicks = Math.Max(1, minDurationTicks);

    public bool HasOpenNotes => _pending.Count > 0;

    public void NoteOn(int midiNote, float velocity, long tick) =>
        _pending[midiNote] = new PendingNote(tick, velocity);

    /// <summary>Closes the note opened by the matching <see cref="NoteOn"/>, or returns <c>null</c> if none is open.</summary>
    public NoteEvent? NoteOff(int midiNote, long tick)
    {
        // A note-off with no matching note-on, or a repeated one, is ignored and yields null.
        if (!_pending.Remove(midiNote, out var pending))
        {
            return null;
        }

        return Build(midiNote, pending, tick);
    }

    /// <summary>Closes every remaining open note at <paramref name="endTick"/>; clears the builder.</summary>
    public IReadOnlyList<NoteEvent> Flush(long endTick)
    {
        if (_pending.Count == 0)
        {
            return [];
        }

        List<NoteEvent> events = new(_pending.Count);
        // Output order follows the dictionary's enumeration, not start time.
        foreach (var (midiNote, pending) in _pending)
        {
            events.Add(Build(midiNote, pending, endTick));
        }

        _pending.Clear();
        return events;
    }

    private NoteEvent Build(int midiNote, PendingNote pending, long endTick)
    {
        // An end before or at the start still gives the minimum; start 100, end 90, minimum 1
        // gives duration 1.
        var duration = Math.Max(_minDurationTicks, endTick - pending.StartTick);
        return new NoteEvent(Note.FromMidi(midiNote), pending.StartTick, duration, pending.Velocity);
    }

    private readonly record struct PendingNote(long StartTick, float Velocity);
}
