using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments.Piano;

/// <summary>The articulation picker's actions on the selected notes of a pattern.</summary>
internal static class ArticulationPickerService
{
    /// <summary>Sets each note's articulation; null returns it to Auto (the track profile's default).</summary>
    public static void ApplyToNotes(Pattern pattern, List<NoteEvent> notes, Articulation? articulation)
    {
        foreach (var note in notes)
        {
            var index = pattern.IndexOf(note);
            if (index >= 0) pattern.SetNoteArticulation(index, articulation);
        }
    }
}
