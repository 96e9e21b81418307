using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.Catalog.MidiGeneration;

/// <summary>Turns a generation result into a pattern of a given length.</summary>
public sealed class MidiPatternImporter
{
    /// <summary>
    /// The notes of every track, in time order; notes starting at or after the length are left out
    /// and the last ones are cut at it. Null when the result holds no note inside the length.
    /// </summary>
    public Pattern? Import(MidiGenerationResult result, long lengthTicks, string name)
    {
        var midi = MidiImport.ReadFromBytes(Convert.FromBase64String(result.Midi));
        var pattern = new Pattern(name, lengthTicks);
        foreach (var note in midi.Tracks.SelectMany(t => t.Notes).Where(n => n.StartTick < lengthTicks).OrderBy(n => n.StartTick))
            pattern.AddNote(note with { DurationTicks = Math.Min(note.DurationTicks, lengthTicks - note.StartTick) });
        return pattern.Events.Count > 0 ? pattern : null;
    }
}
