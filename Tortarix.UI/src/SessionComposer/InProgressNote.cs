namespace Tortarix.UI.SessionComposer;

/// <summary>A note that is currently held during recording.</summary>
internal readonly record struct InProgressNote(int MidiNote, long StartTick, float Velocity);
