using Tortarix.Generative.Motif;

namespace Tortarix.Generative.Composed;

/// <summary>
/// One concatenated motif after L-system expansion: a (pitch, rhythm) pair plus the operator
/// that produced it.
/// </summary>
/// <param name="Motif">The expanded pitch motif.</param>
/// <param name="Cell">The expanded rhythm cell.</param>
/// <param name="Origin">The operator that produced this instance from its parent.</param>
public readonly record struct MotifInstance(PitchMotif Motif, RhythmicCell Cell, MotifOperator Origin);
