using System.Collections.Immutable;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Composed;

/// <summary>
/// Fertiges Ergebnis eines <see cref="ComposedComposer.Compose"/>-Aufrufs.
/// Chords und Notes sind unabhängig einsatzbereit — ein Aufrufer kann
/// nur Melodie/Bass ablegen oder beide ins selbe
/// <see cref="NoteSequence"/>-Projekt schreiben.
/// </summary>
public sealed record ComposedResult(
    ImmutableArray<HarmonicSlot> Chords,
    ImmutableArray<NoteEvent> Notes);
