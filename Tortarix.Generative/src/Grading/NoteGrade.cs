namespace Tortarix.Generative.Grading;

/// <summary>
///     The factors behind <see cref="NoteGrade.Combined" />, surfaced separately instead of collapsed into one number,
///     so anything reading the grade doesn't have to re-derive them.
/// </summary>
/// <param name="HarmonicRole">
///     The chord-vs-scale term on its own: a chord tone 1.0, a scale-but-not-chord pitch 0.5, a
///     non-scale pitch 0.25, or the neutral 0.5 stand-in when chord-harmonic averaging is excluded (no chart or no key) -
///     the same value those paths already substitute for the term in <see cref="MelodyGrader.Grade" />.
/// </param>
/// <param name="MetricFit">
///     The beat weight the onset landed on (<see cref="Tortarix.Generative.Groove.MetricWeights" />) - the same
///     value passed to <see cref="FigureDetector.Evaluate" /> as its <c>metricWeight</c> argument.
/// </param>
/// <param name="FigureExcuse">
///     The figure-excuse term on its own - <c>1.0</c> for chord tones and most figures, <c>0.6</c> for a resolved
///     escape tone, or <c>0.0</c> where no figure explains the note.
/// </param>
/// <param name="ResolutionLookahead">
///     The resolution-lookahead term on its own - <c>1.0</c> once resolution is complete or while still pending,
///     <c>0.0</c> when the figure fails to resolve.
/// </param>
public readonly record struct NoteGradeFactors(
    float HarmonicRole,
    float MetricFit,
    float FigureExcuse,
    float ResolutionLookahead);

/// <summary>
///     Whether a note's own onset is explained by a recognised melodic figure (passing / neighbour / changing / escape /
///     suspension / anticipation / appoggiatura), treating a note with nothing after it to resolve against as still
///     <see cref="GradeStatus.Pending" /> rather than penalised.
/// </summary>
public enum GradeStatus
{
    /// <summary>Graded neutrally because there is no chord chart or key to grade against.</summary>
    ChordToneOnly,

    /// <summary>Explained by chord membership or a recognised figure.</summary>
    Excused,

    /// <summary>Nothing follows the note yet, so it can't be judged.</summary>
    Pending,

    /// <summary>No recognised figure explains it; it gets the full non-chord-tone penalty.</summary>
    Unexplained,
}

/// <summary>
///     The grade for one note, from <c>0.0</c> to <c>1.0</c>, with the figure label, status and the factors behind it.
/// </summary>
public readonly record struct NoteGrade(
    int NoteIndex,
    float Combined,
    FigureLabel Label,
    GradeStatus Status,
    NoteGradeFactors Factors);
