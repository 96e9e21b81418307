using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Articulation;

/// <summary>
/// Three-level articulation fallback: Event -> Pattern -> Track -> inherit.
/// </summary>
/// <remarks>
/// The event level wins when set. Next the pattern placement's default, then the
/// track's default; with neither, the note is left unchanged.
/// </remarks>
public static class ArticulationResolver
{
    /// <param name="note">A note of the pattern.</param>
    /// <param name="placement">The placement carrying the pattern's default.</param>
    /// <param name="track">The track carrying its own default.</param>
    /// <returns>
    /// The same note when it already carries an articulation; otherwise a copy
    /// resolved through pattern then track defaults.
    /// </returns>
    public static NoteEvent Resolve(NoteEvent note, PatternPlacement placement, global::Tortarix.Sequencer.Model.Track track)
    {
        // An articulation set on the event always wins, even when the pattern or track has its own
        // default.
        if (note.Articulation.HasValue)
        {
            return note;
        }

        // The pattern placement's default is checked before the track's default.
        Midi.Articulation? resolved = placement.DefaultArticulation ?? track.DefaultArticulation;
        // The note is copied with its new articulation, so the caller's note is never changed.
        return resolved.HasValue
            ? note with { Articulation = resolved.Value }
            : note;
    }
}
