using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.Catalog.MidiGeneration;

/// <summary>Encodes a pattern's notes for the generation calls: a Standard MIDI File, base64-encoded.</summary>
public sealed class PatternMidiExporter
{
    public string Export(Pattern pattern, double bpm) =>
        Convert.ToBase64String(MidiExport.WriteNotes(pattern.EventsOrdered().ToList(), bpm));
}
