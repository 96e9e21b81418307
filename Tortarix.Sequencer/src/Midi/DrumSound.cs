namespace Tortarix.Sequencer.Midi;

/// <summary>A drum sound named in the General MIDI standard.</summary>
public record DrumSound(int MidiNote, string Label);
