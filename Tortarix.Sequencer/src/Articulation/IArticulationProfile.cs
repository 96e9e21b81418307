using System.Collections.Generic;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Articulation;

/// <summary>
/// Turns logical <see cref="NoteEvent"/> values into the MIDI/CC events a sink plays.
/// </summary>
public interface IArticulationProfile
{
    /// <summary>
    /// Returns the events sorted by tick; an empty input gives an empty list.
    /// </summary>
    IReadOnlyList<MidiEvent> Apply(IReadOnlyList<NoteEvent> events);
}
