using Tortarix.Generative.Grading;

namespace Tortarix.UI.Harmony.Grading;

/// <summary>The hover text the piano roll shows for a graded note.</summary>
internal static class GradeExplanations
{
    /// <summary>
    /// Why the note got its grade: its figure, then what the status means for it. Null for a note
    /// graded neutrally (no chord chart or key), which has nothing to explain.
    /// </summary>
    public static string? Explain(NoteGrade grade)
    {
        if (grade.Status == GradeStatus.ChordToneOnly) return null;
        var figure = grade.Label switch
        {
            FigureLabel.ChordTone => "Chord tone",
            FigureLabel.PassingTone => "Passing tone — steps between two chord tones",
            FigureLabel.Neighbour => "Neighbour tone — steps away and back",
            FigureLabel.Appoggiatura => "Appoggiatura — leaps in, resolves by step",
            FigureLabel.EscapeTone => "Escape tone — steps out, leaps to the chord",
            FigureLabel.Suspension => "Suspension — held over the chord change, resolves down",
            FigureLabel.Anticipation => "Anticipation — arrives early on the next chord's tone",
            FigureLabel.UnresolvedLeap => "Unresolved leap",
            FigureLabel.UnexplainedDissonance => "Clashes with the chord",
            FigureLabel.ChangingTone => "Changing tone — circles the chord tone",
            _ => "Waiting for the next note",
        };
        var status = grade.Status switch
        {
            GradeStatus.Excused => "fits",
            GradeStatus.Pending => "judged once a note follows",
            _ => "no figure explains it",
        };
        return $"{figure} ({status}, {grade.Combined:P0})";
    }
}
