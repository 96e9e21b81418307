using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Tortarix.Audio;
using Tortarix.Catalog;
using Tortarix.Catalog.Instruments;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Genre;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Harmony.Arrangement;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Song.Generate;
using Xunit;

namespace Tortarix.Tests.UI.Song;

public class GenerateTests
{
    [Fact]
    public Task GenerateTab_DraftsTheSectionsLayers_AuditionsThemAndAppliesThem() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Lead", TrackType.Melodic), ("Bass", TrackType.Melodic), ("Beat", TrackType.Drums));
        var (vm, page, window) = Show(studio);
        Button Button(string text) => SongUi.All<Button>(page).Single(b => (b.Content as string)?.EndsWith(text) == true);

        var (lead, bass, beat) = (studio.Project.Tracks[0], studio.Project.Tracks[1], studio.Project.Tracks[2]);
        // Lead takes the melody and Beat the groove, while bass and background start empty.
        Assert.Equal(new ArrangeSelection(lead.Id, null, beat.Id, null), vm.Selection);
        Assert.True(vm.SetTrack(ArrangeLayer.Bass, bass.Id));
        Assert.False(vm.SetTrack(ArrangeLayer.Background, bass.Id)); // one track, one layer
        Assert.Null(vm.Selection.BackgroundTrackId);

        var verse = studio.Project.Structure.Sections[1];
        // Generate drafts for the selected section, here the verse.
        studio.Composition.SelectSection(verse);
        SongUi.Click(window, Button("Generate"));
        // Order() is used so the check does not depend on the dictionary's key order.
        Assert.Equal([ArrangeLayer.Melody, ArrangeLayer.Bass, ArrangeLayer.Groove], vm.Draft.Layers.Keys.Order());
        var melody = (Pattern)vm.Draft[ArrangeLayer.Melody]!.Data;
        Assert.NotEmpty(melody.Events);

        // Audition: the verse loops with the staged patterns in place of the tracks' own.
        SongUi.Click(window, Button("Audition"));
        long verseStart = studio.Composition.SectionStartTick(verse);
        var source = Assert.IsType<DraftPatternSource>(studio.Audio.Sequencer.PatternSource);
        Assert.True(studio.Composition.IsPlaying);
        Assert.Same(melody, source.PatternFor(lead, lead.GetPlacementAt(verseStart)!));
        // During an audition every layer's track is soloed, and Stop clears the solos.
        Assert.True(lead.Solo && bass.Solo && beat.Solo);
        SongUi.Click(window, Button("Stop"));
        Assert.False(studio.Composition.IsPlaying);
        Assert.False(lead.Solo);

        // A layer left out leaves the draft, so Apply doesn't write it.
        vm.SetTrack(ArrangeLayer.Bass, null);
        Assert.Equal([ArrangeLayer.Melody, ArrangeLayer.Groove], vm.Draft.Layers.Keys.Order());

        SongUi.Click(window, Button("Apply"));
        var written = (Pattern)lead.GetPlacementAt(verseStart)!.Pattern;
        // Only start ticks and notes are compared.
        Assert.Equal(melody.Events.Select(n => (n.StartTick, n.Note)), written.Events.Select(n => (n.StartTick, n.Note)));
        Assert.Contains(true, ((DrumPattern)beat.GetPlacementAt(verseStart)!.Pattern).Steps.Cast<bool>());
        // The next section's lead pattern stays empty, because Apply writes only the selected
        // section.
        Assert.Empty(((Pattern)lead.GetPlacementAt(studio.Composition.SectionStartTick(studio.Project.Structure.Sections[2]))!.Pattern).Events);
    });

    [Fact]
    public Task ChoosingATakenTrackInTheCombo_ShowsTheRefusalAndLeavesBothLayers() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Lead", TrackType.Melodic), ("Bass", TrackType.Melodic));
        var (vm, page, _) = Show(studio);
        // The layers' track combos, melody first; each lists "—", the tracks and "+ New track".
        var bassCombo = SongUi.All<ComboBox>(page).Where(c => c.Items.Contains("+ New track")).ElementAt(1);
        // Index 0 is "—" and index 1 is Lead, so index 2 is the Bass track.
        bassCombo.SelectedIndex = 2;
        Dispatcher.UIThread.RunJobs();
        var chosen = vm.Selection;
        Assert.Equal(studio.Project.Tracks[1].Id, chosen.BassTrackId);

        bassCombo.SelectedIndex = 1; // Lead, which plays the melody
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(SongUi.All<TextBlock>(page), t => t.Text == "Lead already plays the Melody layer");
        Assert.Equal(chosen, vm.Selection);
        // The refused choice also puts the combo back on Bass.
        Assert.Equal(2, bassCombo.SelectedIndex);
    });

    /// <summary>The page over the services as the app's container joins them, shown in a window.</summary>
    private static (GeneratePageViewModel, GeneratePage, Window) Show(TestStudio studio)
    {
        // The library is pointed at a temp folder path that the test never creates.
        var services = new ServiceCollection()
            .AddSingleton<IMessageBus>(studio.Bus).AddSingleton(studio.Projects).AddSingleton(studio.Composition)
            .AddSingleton<GenreProfileLibrary>().AddSingleton<GenreService>()
            .AddSingleton<IInstrumentLibrary>(new InstrumentLibrary(
                Options.Create(new CatalogOptions { InstrumentsPath = Path.Combine(Path.GetTempPath(), "no-instruments") }),
                studio.Audio.KiwiSynthManager))
            .AddSingleton(studio.Audio.InstrumentLoader)
            .AddSingleton<SongArrangementService>().AddSingleton<ArrangeService>()
            .BuildServiceProvider();
        var vm = new GeneratePageViewModel(services.GetRequiredService<ArrangeService>(),
            services.GetRequiredService<SongArrangementService>(), studio.Composition, studio.Transport);
        var page = new GeneratePage(vm);
        // Connects the page to the bus so section selection reaches it.
        page.Connect(studio.Bus);
        return (vm, page, SongUi.Show(page));
    }
}
