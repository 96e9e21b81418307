using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Harmony.Melody;
using Xunit;

namespace Tortarix.Tests.UI.Harmony;

public class RecommendationTests
{
    [Fact]
    public Task TheNextNoteIsRatedByTheKeyAndTheChordUnderTheCursor() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Lead", TrackType.Melodic));
        var strip = new HarmonicChordStripService(studio.Bus, studio.Projects);
        var recommendations = new RecommendationService(studio.Bus, studio.Composition, strip);
        studio.Composition.SelectSection(studio.Project.Structure.Sections[1]);

        // The cursor on the verse's second bar, where the strip holds F major.
        var suggestion = recommendations.ComputeSuggestion(SequencerClock.TicksPerBar, 480);
        Assert.NotNull(suggestion.SuggestedIndex);
        recommendations.UpdateLastNote(PitchClass.E, 64, 480, 0);

        // Every pitch class is rated; out-of-key ones never lead, and the chord's tones do.
        var ratings = recommendations.MelodyRatings!;
        Assert.Equal(12, ratings.Count);
        Assert.All(ratings.Where(r => !MusicalKey.CMajor.Scale.Contains(r.Key)), r => Assert.NotEqual(SuggestionRating.Good, r.Value));
        Assert.All(Chord.Major(PitchClass.F).PitchClasses(), p => Assert.Equal(SuggestionRating.Good, ratings[p]));
    });
}
