namespace Tortarix.Generative.Grading;

/// <summary>
/// The passage-grader's judgment of one figure: whether it is excused, its
/// <see cref="FigureLabel"/>, the resolved figure-excuse and resolution-lookahead
/// values, and the resulting <see cref="GradeStatus"/>.
/// </summary>
public readonly record struct FigureVerdict(
    bool Excused,
    FigureLabel Label,
    float FigureExcuse,
    float ResolutionLookahead,
    GradeStatus Status);
