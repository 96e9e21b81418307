namespace Tortarix.Generative.Grading;

/// <summary>
/// The figure a melody note is labelled as. 'Pending' waits on notes not yet read.
/// </summary>
public enum FigureLabel
{
    /// <summary>
    /// Pending is kept last; it means the label waits on notes not yet read.
    /// </summary>
    ChordTone,
    PassingTone,
    Neighbour,
    Appoggiatura,
    EscapeTone,
    Suspension,
    Anticipation,
    UnresolvedLeap,
    UnexplainedDissonance,
    ChangingTone,
    Pending,
}
