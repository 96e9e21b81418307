using System.Collections.Immutable;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Groove;

/// <summary>
/// Melodic foreground timing for one bar: the note events plus a swing ratio.
/// </summary>
public sealed record MelodicGrooveResult(ImmutableArray<NoteEvent> Notes, float SwingRatio);
