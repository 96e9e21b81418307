namespace Tortarix.Generative.Grading;

/// <summary>
/// How a melody note's figure was graded.
/// </summary>
public enum GradeStatus
{
    /// <summary>
    /// Members have no explicit values, so reordering them changes stored integers.
    /// </summary>
    Excused,
    Unexplained,
    Pending,
    ChordToneOnly,
}
