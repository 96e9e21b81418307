using System.Collections.Immutable;

using Tortarix.Genre;
using Tortarix.Sequencer;

namespace Tortarix.Generative.Grading;

/// <summary>Half-open range of notes inside one phrase.</summary>
public readonly record struct PhraseRange(
    long StartTick,
    long EndTick,
    int NoteStartIndex,
    int NoteEndIndexExclusive,
    PhraseBoundarySource StartSource);

/// <summary>A finding emitted by a phrase detector.</summary>
public readonly record struct PhraseFinding(
    PhraseFindingKind Kind,
    int NoteIndex,
    int PhraseIndex,
    FindingConfidence Confidence,
    string Message);
