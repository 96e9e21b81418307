using System;
using Tortarix.Sequencer.Midi;
using Tortarix.Theory.Core;

namespace Tortarix.Sequencer.Model;

/// <summary>
/// A single note event in the sequencer.
/// StartTick and DurationTicks are music-domain values (ticks).
/// Conversion to sample space happens at the Engine boundary.
/// </summary>
public readonly record struct NoteEvent(
    Note Note,
    long StartTick,
    long DurationTicks,
    float Velocity = 0.8f,
    Midi.Articulation? Articulation = null
) : IComparable<NoteEvent>
{
    public long EndTick => StartTick + DurationTicks;
    public int MidiNote => Note.MidiNote;

    /// <summary>
    /// Orders by start tick only, so notes sharing a start compare equal whatever their pitch or
    /// length.
    /// </summary>
    public int CompareTo(NoteEvent other) => StartTick.CompareTo(other.StartTick);
}
