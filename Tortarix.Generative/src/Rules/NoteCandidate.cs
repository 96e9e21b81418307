namespace Tortarix.Generative.Rules;

using Tortarix.Theory.Core;

/// <summary>
/// A candidate note pitch scored against melody constraints.
/// </summary>
public readonly record struct NoteCandidate(
    Note Note,
    int ScaleDegree,
    long DurationTicks,
    bool IsChordTone,
    int BeatStrength);
