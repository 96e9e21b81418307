using Tortarix.Theory.Core;
using Tortarix.Theory.Guitar;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Xunit;

namespace Tortarix.Tests.Theory;

public class ChordTests
{
    [Fact]
    public void FromScaleDegree_StacksThirdsAndNamesTheResult()
    {
        // Degree 5 of C major stacked in thirds gives G B D F, a dominant seventh.
        var chord = Chord.FromScaleDegree(Scale.Major(PitchClass.C), 5, seventh: true);

        Assert.Equal(PitchClass.G, chord.Root);
        Assert.Equal(ChordQuality.Dominant7, chord.Quality);
        Assert.Equal([PitchClass.G, PitchClass.B, PitchClass.D, PitchClass.F], chord.PitchClasses().ToArray());
        // Voicing(3) puts the root in octave 3. With C4 as 60, G3 is 55 and the tones rise to 59,
        // 62 and 65.
        Assert.Equal([55, 59, 62, 65], chord.Voicing(3).Select(n => n.MidiNote));
        // A ninth on degree 7 reaches degree 15, past the scale's end.
        Assert.Equal(ChordQuality.HalfDiminishedFlat9, Chord.FromScaleDegree(Scale.Major(PitchClass.C), 7, ninth: true).Quality);
    }

    [Fact]
    public void Identify_PrefersScaleDegreesAndRicherChords()
    {
        // Without a key, A C E G is read as A minor seventh.
        Assert.Equal(Chord.Minor7th(PitchClass.A), ChordIdentifier.Identify([PitchClass.A, PitchClass.C, PitchClass.E, PitchClass.G]));
        // C E G A is both C6 and Am7; in C major degree 1 is tried first.
        Assert.Equal(Chord.Major(PitchClass.C), ChordIdentifier.Identify([PitchClass.A, PitchClass.C, PitchClass.E, PitchClass.G], MusicalKey.CMajor));
        // D G A is D with a fourth and a fifth and no third. Identify returns null when nothing
        // matches, hence the null-forgiving operator.
        Assert.Equal(ChordQuality.Sus4, ChordIdentifier.Identify([PitchClass.D, PitchClass.G, PitchClass.A])!.Quality);
        // Two adjacent semitones form no chord, so the result is null.
        Assert.Null(ChordIdentifier.Identify([PitchClass.C, PitchClass.Cs]));
    }

    [Fact]
    public void Rate_FollowsTheTransitionTablesThenTheCircleOfFifths()
    {
        var ratings = ChordSuggestionEngine.Rate(MusicalKey.CMajor, Chord.Dominant7th(PitchClass.G));

        // Rate gives one rating for each of the 12 pitch classes, not only the notes in the key.
        Assert.Equal(12, ratings.Count);
        Assert.Equal(SuggestionRating.Good, ratings[PitchClass.C]);
        Assert.Equal(SuggestionRating.Neutral, ratings[PitchClass.F]);
        Assert.Equal(SuggestionRating.Poor, ratings[PitchClass.Fs]);
        Assert.Equal(SuggestionRating.Good, ChordSuggestionEngine.Rate(MusicalKey.AMinor, Chord.Minor(PitchClass.A))[PitchClass.D]);
    }

    [Fact]
    public void RateFromMelody_RatesDiatonicRootsByOverlap()
    {
        var ratings = ChordSuggestionEngine.RateFromMelody(MusicalKey.CMajor, [PitchClass.C, PitchClass.C, PitchClass.E]);

        // RateFromMelody rates only the seven diatonic roots.
        Assert.Equal(7, ratings.Count);
        // With C, C, E as the melody, F A C shares C, E G B shares E, and G B D shares none of the
        // melody's notes.
        Assert.Equal(SuggestionRating.Good, ratings[PitchClass.F]);
        Assert.Equal(SuggestionRating.Neutral, ratings[PitchClass.E]);
        Assert.Equal(SuggestionRating.Poor, ratings[PitchClass.G]);
    }

    [Fact]
    public void MelodySuggestion_RatesNearKeyNotesGoodAndFarChromaticPoor()
    {
        // After E in C major, G is in the key, D sharp is one semitone away, and G sharp is four
        // semitones away.
        var ratings = MelodySuggestionEngine.Rate(MusicalKey.CMajor, PitchClass.E);

        Assert.Equal(SuggestionRating.Good, ratings[PitchClass.G]);
        Assert.Equal(SuggestionRating.Neutral, ratings[PitchClass.Ds]);
        Assert.Equal(SuggestionRating.Poor, ratings[PitchClass.Gs]);
        // With the table built from 2 and false, A rates only Neutral. A is in the key but three
        // semitones below C.
        Assert.Equal(SuggestionRating.Neutral, MelodySuggestionEngine.Rate(MusicalKey.CMajor, PitchClass.C, new MelodyRatingTable(2, false))[PitchClass.A]);
    }

    [Fact]
    public void VoicingResolver_UsesOpenShapesThenBarreWithTheChordsOwnTones()
    {
        var resolver = new VoicingResolver();

        // The open A minor shape mutes the low E string (-1) and sounds A2 E3 A3 C4 E4.
        Assert.Equal([-1, 45, 52, 57, 60, 64], resolver.Resolve(Chord.Minor(PitchClass.A)).StringNotes);
        // F has no open shape and falls back to a barre on the low E string.
        Assert.Equal([41, 48, 53, 57, 60, 65], resolver.Resolve(Chord.Major(PitchClass.F)).StringNotes);
        // The strings hold only F, C and A flat, so the minor ninth is voiced as its minor triad
        // without the G.
        Assert.Equal([41, 48, 53, 56, 60, 65], resolver.Resolve(Chord.OfQuality(PitchClass.F, ChordQuality.Minor9), VoicingStyle.Barre).StringNotes);
        Assert.Equal([43, 50, 55, 60, 62, 67], resolver.Resolve(Chord.Sus4(PitchClass.G), VoicingStyle.Barre).StringNotes);
        // The diminished barre replaces D with D flat (49 and 61) on top of the G root.
        Assert.Equal([43, 49, 55, 58, 61, 67], resolver.Resolve(Chord.Diminished(PitchClass.G), VoicingStyle.Barre).StringNotes);
        // A power chord sounds the root, fifth and octave on the three lowest strings (E2 = 40, B2
        // = 47, E3 = 52) and mutes the rest.
        Assert.Equal([40, 47, 52, -1, -1, -1], resolver.Resolve(Chord.Major(PitchClass.E), VoicingStyle.PowerChord).StringNotes);
    }
}
