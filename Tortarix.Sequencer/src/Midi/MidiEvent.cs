using Tortarix.Sequencer.Drums;

namespace Tortarix.Sequencer.Midi;

/// <summary>
/// Every event is placed by its tick. The nested records share this base so that a stream of mixed
/// events can be ordered by tick.
/// </summary>
public abstract record MidiEvent(long Tick)
{
    /// <summary>Plays back a concrete note: duration, MIDI note and velocity.</summary>
    public sealed record Note(
        long Tick,
        int MidiNote,
        float Velocity,
        long DurationTicks,
        Articulation Articulation = Articulation.Sustain,
        DrumStepSound? Sound = null) : MidiEvent(Tick)
    {
        /// <summary>The exact tick at which this note ends.</summary>
        public long EndTick => Tick + DurationTicks;
    }

    /// <summary>
    /// Bare note-off and note-on pairs exist alongside Note for streams that do not carry a
    /// duration. For example, a Note at tick 480 with duration 240 ends at tick 720.
    /// </summary>
    public sealed record NoteOff(long Tick, int MidiNote) : MidiEvent(Tick);

    public sealed record NoteOn(long Tick, int MidiNote, float Velocity) : MidiEvent(Tick);

    public sealed record ControlChange(long Tick, byte Controller, byte Value) : MidiEvent(Tick);

    /// <summary>
    /// 14-bit signed value: −8192..8191, zero centre.
    /// </summary>
    public sealed record PitchBend(long Tick, short Value) : MidiEvent(Tick);
}
