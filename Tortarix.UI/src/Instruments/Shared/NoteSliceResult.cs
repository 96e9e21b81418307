using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Outcome of slicing notes: the notes taken out of the pattern and the notes put in their place.
/// </summary>
public sealed record NoteSliceResult(NoteEvent[] Removed, NoteEvent[] Added);
