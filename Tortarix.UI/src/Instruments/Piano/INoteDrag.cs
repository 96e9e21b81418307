using Avalonia;
using Avalonia.Input;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments.Piano;

/// <summary>
/// Per-mode drag behaviour handed to <see cref="PianoRollTouchAdapter"/>.
/// The adapter owns the per-gesture state; the mode owns the cursor and
/// the per-move / per-release reactions ("does this gesture belong to
/// me?") so it never asks the canvas "which mode am I in?".
///
/// Both methods return a value where the caller needs to know whether
/// the gesture applies: <see cref="Moved"/> takes the raw cursor position
/// in canvas coords and returns whether the gesture currently applies
/// (i.e. the cursor is the right thing for this mode right now).
/// </summary>
internal interface INoteDrag
{
    /// <summary>
    /// Cursor the adapter should set for the lifetime of this gesture
    /// while the gesture applies. Returned cursor is set as soon as
    /// <see cref="Moved"/> returns true.
    /// </summary>
    StandardCursorType Cursor { get; }

    /// <summary>
    /// Per-move reaction. Return true if the gesture applies for the
    /// current cursor position; false otherwise (the adapter clears the
    /// cursor in that case). Implementations are free to mutate
    /// <c>Canvas.Cursor</c> from within.
    /// </summary>
    bool Moved(Point pos, PianoRollViewport vp);

    /// <summary>
    /// Called once on pointer release. Mode is responsible for whatever
    /// the gesture's commit semantics are (undo-record an edit, hand off
    /// to the playback engine, fire change events, …). Cursor reset is
    /// done by the adapter — modes only own the commit.
    /// </summary>
    void Released(Pattern pattern, PianoRollViewport vp);
}
