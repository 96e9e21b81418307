using System.Collections.Generic;
using System.Linq;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Articulation;

/// <summary>
/// Passthrough profile — turns note events into MIDI note events unchanged,
/// with no onset displacement or velocity bias.
/// </summary>
public sealed class DefaultProfile : IArticulationProfile
{
    /// <summary>Shared default-profile singleton.</summary>
    public static readonly DefaultProfile Instance = new();

    /// <summary>Converts note events into MIDI note events.</summary>
    /// <param name="events">The note events to convert.</param>
    /// <returns>One MIDI note event per input note.</returns>
    public IReadOnlyList<MidiEvent> Apply(IReadOnlyList<NoteEvent> events) =>
        events.Select(e => (MidiEvent)new MidiEvent.Note(
            e.StartTick,
            e.MidiNote,
            e.Velocity,
            e.DurationTicks,
            e.Articulation.GetValueOrDefault())).ToList();
}
