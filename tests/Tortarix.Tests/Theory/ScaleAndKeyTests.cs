using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Xunit;

namespace Tortarix.Tests.Theory;

public class ScaleAndKeyTests
{
    [Theory]
    [InlineData("C Major")]
    [InlineData("F Lydian")]
    [InlineData("Eb Minor")]
    [InlineData("F# Minor Pentatonic")]
    public void KeyName_RoundTripsThroughParse(string name)
    {
        var key = MusicalKey.Parse(name);

        Assert.NotNull(key);
        Assert.Equal(name, key.ToString());
        Assert.Equal(key, MusicalKey.Parse(key.ToString()));
    }

    [Fact]
    public void Parse_ReadsFlatAndSharpSpellingsAndRefusesNonsense()
    {
        // C sharp and D flat are one pitch class, so the two keys are equal.
        Assert.Equal(MusicalKey.Parse("C# Major"), MusicalKey.Parse("Db Major"));
        Assert.Null(MusicalKey.Parse("H Major"));
        Assert.Null(MusicalKey.Parse("C Bogus"));
        Assert.Null(MusicalKey.Parse(null));
    }

    [Fact]
    public void Keys_CompareByScaleAndModesReportTheirQuality()
    {
        Assert.True(new MusicalKey(Scale.Major(PitchClass.C)) == MusicalKey.CMajor);
        Assert.NotEqual(MusicalKey.CMajor, MusicalKey.AMinor);
        Assert.True(Scale.Dorian(PitchClass.D).IsMinor);
        Assert.Equal(ScaleQuality.Major, Scale.Mixolydian(PitchClass.G).Quality);
        Assert.True(Scale.MinorPentatonic(PitchClass.A).IsMinor);
        // The whole and half steps of the major scale add up to 12.
        Assert.Equal([2, 2, 1, 2, 2, 2, 1], Scale.Major(PitchClass.C).StepPattern.ToArray());
    }

    [Fact]
    public void GetDegree_IsOneBasedAndWraps()
    {
        var scale = Scale.Major(PitchClass.D);

        Assert.Equal(PitchClass.D, scale.GetDegree(1));
        // Degree 7 of D major is C sharp. Degree 9 wraps around to degree 2, which is E.
        Assert.Equal(PitchClass.Cs, scale.GetDegree(7));
        Assert.Equal(PitchClass.E, scale.GetDegree(9));
        Assert.Equal(5, Scale.MajorPentatonic(PitchClass.C).DegreeCount);
    }

    [Fact]
    public void NotesInRangeAndSnapToScale()
    {
        var scale = Scale.Major(PitchClass.C);

        var notes = scale.NotesInRange(4, 5).ToList();
        // Octaves 4 and 5 both count, at seven notes each, running from C4 = 60 to B5 = 83.
        Assert.Equal(14, notes.Count);
        Assert.Equal(60, notes[0].MidiNote);
        Assert.Equal(83, notes[^1].MidiNote);
        Assert.Equal(notes.OrderBy(n => n.MidiNote), notes);

        // C#4 lies halfway between C4 and D4: ties snap down.
        Assert.Equal(60, scale.SnapToScale(Note.FromMidi(61)).MidiNote);
        Assert.Equal(64, scale.SnapToScale(Note.FromMidi(64)).MidiNote);
    }

    [Fact]
    public void DiatonicAndBorrowedChords()
    {
        var key = MusicalKey.CMajor;

        Assert.Equal(
            [ChordQuality.Major, ChordQuality.Minor, ChordQuality.Minor, ChordQuality.Major, ChordQuality.Major, ChordQuality.Minor, ChordQuality.Diminished],
            key.DiatonicTriads.Select(c => c.Quality));
        // DiatonicSevenths is zero-based, so index 4 is degree 5, G7.
        Assert.Equal(ChordQuality.Dominant7, key.DiatonicSevenths[4].Quality);
        Assert.Equal(ChordQuality.Major9, key.DiatonicChords(ChordComplexity.Ninths)[0].Quality);
        // Triad takes a one-based degree, so degree 6 is A minor.
        Assert.Equal(Chord.Minor(PitchClass.A), key.Triad(6));

        var borrowed = key.BorrowedChords(ChordComplexity.Triads);
        // C major borrows its III, VI and VII chords from C minor, all marked flat. A minor's
        // borrowed chords are all marked sharp.
        Assert.Equal([(PitchClass.Ds, 3, "♭"), (PitchClass.Gs, 6, "♭"), (PitchClass.As, 7, "♭")],
            borrowed.Select(b => (b.Chord.Root, b.Degree, b.Accidental)));
        Assert.All(MusicalKey.AMinor.BorrowedChords(ChordComplexity.Triads), b => Assert.Equal("♯", b.Accidental));
    }

    [Fact]
    public void Spell_FollowsTheKeysSide()
    {
        // Flat keys spell A sharp as B flat, and sharp keys keep A sharp.
        Assert.Equal("Bb", new MusicalKey(Scale.Major(PitchClass.F)).Spell(PitchClass.As));
        Assert.Equal("A#", new MusicalKey(Scale.Major(PitchClass.B)).Spell(PitchClass.As));
        Assert.Equal("Eb", new MusicalKey(Scale.NaturalMinor(PitchClass.C)).Spell(PitchClass.Ds));
        // Without a key, G sharp major seventh is spelled with a flat. E major keeps G sharp.
        Assert.Equal("Abmaj7", Chord.Major7th(PitchClass.Gs).ToDisplayString());
        Assert.Equal("G#m", Chord.Minor(PitchClass.Gs).ToDisplayString(new MusicalKey(Scale.Major(PitchClass.E))));
    }

    [Fact]
    public void Note_FromMidiBelowZeroStaysValid()
    {
        var note = Note.FromMidi(-1);

        // With C4 = 60, MIDI -1 is B (11) in octave -2, since (-2 + 1) × 12 + 11 = -1.
        Assert.Equal(PitchClass.B, note.Pitch);
        Assert.Equal(-2, note.Octave);
        Assert.Equal(-1, note.MidiNote);
        // 60 - 63 = -3, and no clamping at zero is applied.
        Assert.Equal(-3, Note.FromMidi(60).Transpose(-63).MidiNote);
    }
}
