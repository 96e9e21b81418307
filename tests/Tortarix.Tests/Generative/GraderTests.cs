using Tortarix.Generative.Grading;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Xunit;

namespace Tortarix.Tests.Generative;

public class GraderTests
{
    [Fact]
    public void Grader_LabelsAPassingToneAndASuspension()
    {
        // Bar 1 over C, bar 2 over G: C-D-E passes through D; the C held into the G chord
        // resolves down by step to B.
        HarmonicSlot[] chords =
            [new(Chord.Major(PitchClass.C), 0, 1920), new(Chord.Major(PitchClass.G), 1920, 1920)];
        int[] pitches = [60, 62, 64, 72, 72, 71, 67];
        var notes = pitches.Select((p, i) => new NoteEvent(Note.FromMidi(p), i * 480L, 480)).ToList();

        var grade = MelodyGrader.Grade(notes, GeneratorTests.Key, chords, 3840);

        Assert.True(grade.HarmonicAveragingEligible);
        Assert.Equal(FigureLabel.PassingTone, grade.Notes[1].Label);
        Assert.Equal(GradeStatus.Excused, grade.Notes[1].Status);
        Assert.Equal(FigureLabel.Suspension, grade.Notes[4].Label);
        Assert.Equal(GradeStatus.Excused, grade.Notes[4].Status);
        Assert.Equal(FigureLabel.ChordTone, grade.Notes[5].Label);
    }
}
