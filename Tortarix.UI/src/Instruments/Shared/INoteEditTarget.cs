using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Narrow surface Swatch and GraceWrite use to hand off edits to a live note
/// keyboard. Hosting its own composition, replace and event set as a
/// promotion target without dragging in the full note-keyboard contract
/// (key signature, octave state, keyboard hint) or firing record / grade
/// updates that belong to the canvas itself.
/// <para/>
/// The notation view's <c>StaffWidget</c> wraps an <c>IMelodicEditor</c> (and
/// so its <c>PianoRollCanvas</c>) in the hidden promotion host and forwards
/// these members, so the notation editors promote off a visible surface.
/// </summary>
internal interface INoteEditTarget
{
    /// <summary>
    /// The pattern that promoted notes are written into.
    /// </summary>
    Pattern Pattern { get; }

    /// <summary>
    /// These mirror the editor's note events, so listeners see promoted notes too.
    /// </summary>
    event Action<NoteEvent>? NoteAdded;
    event Action<NoteEvent, NoteEvent>? NoteModified;
    event Action<NoteEvent>? NoteRemoved;
}
