using Tortarix.Generative.Grading;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Instruments.Shared;

namespace Tortarix.UI.Harmony.Grading;

/// <summary>
/// Grades the editor's line against the open section's chords and key (<see cref="MelodyGrader"/>)
/// and hands the grade to the editor, which marks each note by it.
/// </summary>
internal sealed class MelodyGradingService
{
    private readonly HarmonicChordStripService _chordStrip;

    public MelodyGradingService(HarmonicChordStripService chordStrip) => _chordStrip = chordStrip;

    /// <summary>One grade per note of the pattern, in start order; also set as the editor's current grade.</summary>
    public SectionGrade Grade(IMelodicEditor editor)
    {
        var pattern = editor.Pattern;
        var notes = pattern?.EventsOrdered().ToList() ?? [];
        var grade = MelodyGrader.Grade(notes, editor.CurrentKey, _chordStrip.SectionProgression, pattern?.LengthTicks ?? 0);
        editor.SetCurrentGrade(grade);
        return grade;
    }
}
