using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>Outcome of turning a note into a chord: the stacked voices taken out and the chord tones put in.</summary>
public sealed record ChordConversionResult(NoteEvent[] Removed, NoteEvent[] Added);
