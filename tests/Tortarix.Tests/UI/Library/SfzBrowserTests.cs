using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Microsoft.Extensions.Options;
using Tortarix.Catalog;
using Tortarix.Catalog.Instruments;
using Tortarix.Core;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Library.Samples;
using Xunit;

namespace Tortarix.Tests.UI.Library;

public class SfzBrowserTests
{
    [Fact]
    public Task PickingARecentSfzFile_LoadsItOntoTheCurrentTrack() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic));
        var sfz = Path.Combine(AppContext.BaseDirectory, "Data", "Audio", "keys.sfz");
        Directory.CreateDirectory(AppPaths.LocalAppData);
        // Seeds the recent-files list the browser reads, so this file is entry 0 of RecentList.
        File.WriteAllText(Path.Combine(AppPaths.LocalAppData, "sfz-recent.json"), JsonSerializer.Serialize(new[] { sfz }));
        // A new directory per run, so the library holds nothing from other runs.
        var library = new InstrumentLibrary(
            Options.Create(new CatalogOptions { InstrumentsPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) }),
            studio.Audio.KiwiSynthManager);
        var track = studio.Project.Tracks[0];
        Track? assigned = null;
        var view = new SfzBrowserView();
        new Window { Content = view }.Show();
        view.Controller = new SfzBrowserController(view, () => track, library, studio.Audio.InstrumentLoader,
            t => assigned = t, new InstrumentMatcher(library));

        var recent = view.FindControl<ListBox>("RecentList")!;
        recent.SelectedIndex = 0;
        // A double tap on the selected recent entry is what loads it.
        recent.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));

        Assert.Same(track, assigned);
        Assert.Equal((sfz, "keys"), (track.InstrumentId, track.PluginName));
        // A positive native id shows the host created a track for the instrument.
        Assert.True(track.NativeTrackId > 0);
    });
}
