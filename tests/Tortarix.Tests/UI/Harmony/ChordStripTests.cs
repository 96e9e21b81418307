using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.Tests.UI.Studio;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Instruments.Shared.ComposeTools;
using Xunit;

namespace Tortarix.Tests.UI.Harmony;

/// <summary>
/// xUnit builds one StandInCatalog for this class and shares it across its tests.
/// </summary>
public class ChordStripTests(StandInCatalog catalog) : IClassFixture<StandInCatalog>
{
    /// <summary>
    /// The verse is section 1 and starts at bar 4 of the song, so section tick 480 is stored as 4 *
    /// Bar + 480.
    /// </summary>
    private static readonly long Bar = SequencerClock.TicksPerBar;

    [Fact]
    public Task AChordAddedInASectionIsFixedToTheKeyThenTheProgressionIsGenerated() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic));
        var strip = new HarmonicChordStripService(studio.Bus, studio.Projects);
        var verse = studio.Project.Structure.Sections[1];
        studio.Composition.SelectSection(verse);
        var changes = 0;
        // Adding, fixing and generating each publish one change, so three messages are expected in
        // all.
        studio.Bus.Subscribe<HarmonicProgressionChangedMessage>(_ => changes++);

        // E♭ major on beat 2 of the verse: stored in song time, read back in section time.
        strip.AddChordInSection(new HarmonicSlot(Chord.Major(PitchClass.Ds), 480, 480));
        Assert.Contains(studio.Project.Chords.Slots, s => s.Chord == Chord.Major(PitchClass.Ds) && s.StartTick == 4 * Bar + 480);
        Assert.Contains(strip.SectionProgression, s => s.Chord == Chord.Major(PitchClass.Ds) && s.StartTick == 480);

        // The fixes swap only the stray chord, closest stand-in first (E minor shares its G and
        // sits a semitone away); the other eleven chords stay.
        var fixes = strip.GetFixSuggestions();
        Assert.InRange(fixes.Count, 2, 5);
        // The added chord is the song's sixth slot, index 5, as the slot check after ApplyFix
        // confirms.
        Assert.Equal(Chord.Minor(PitchClass.E), fixes[0].Chords[5]);
        // Each suggestion differs from the current slots in exactly one position.
        Assert.All(fixes, f => Assert.Single(f.Chords.Where((c, i) => c != studio.Project.Chords.Slots[i].Chord)));
        strip.ApplyFix(fixes[0]);
        Assert.Equal(new HarmonicSlot(Chord.Minor(PitchClass.E), 4 * Bar + 480, 480), studio.Project.Chords.Slots[5]);
        // With the stray chord replaced nothing is out of key, so no suggestions remain.
        Assert.Empty(strip.GetFixSuggestions());

        strip.GenerateProgression();
        var slots = studio.Project.Chords.Slots;
        Assert.Equal(0, slots[0].StartTick);
        // The generated progression covers the whole song, from tick 0 to the end of bar 12.
        Assert.Equal(12 * Bar, slots[^1].EndTick);
        Assert.Equal(3, changes);
    });

    [Fact]
    public void TheCatalogsMajorProgressions_InAMinorKey_CountOnItsRelativeMajor_AndStayInTheKey()
    {
        var fSharpMinor = new MusicalKey(Scale.NaturalMinor(PitchClass.Fs));
        var progressions = catalog.Patterns.LoadChordProgressions();
        Assert.All(progressions, p => Assert.All(ChordProgressionResolver.Resolve(p, fSharpMinor), c => Assert.All(c.Chord.PitchClasses(), n => Assert.True(fSharpMinor.Scale.Contains(n), $"{p.Name}: {c.Chord}"))));
        // A major is F# minor's relative major, so I–V–vi–IV resolves to A, E, F#m, D.
        var loop = ChordProgressionResolver.Resolve(progressions.Single(p => p.Name == "I–V–vi–IV"), fSharpMinor).Select(c => c.Chord);
        Assert.Equal([Chord.Major(PitchClass.A), Chord.Major(PitchClass.E), Chord.Minor(PitchClass.Fs), Chord.Major(PitchClass.D)], loop);
    }
}
