using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.Options;
using Tortarix.Audio;
using Tortarix.Catalog;
using Tortarix.Catalog.ArticulationMaps;
using Tortarix.Catalog.Instruments;
using Tortarix.CatalogServer;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Tests.Audio;
using Tortarix.UI.Instruments;
using Tortarix.UI.Instruments.Shared;
using Xunit;

namespace Tortarix.Tests.UI.Instruments;

public class KeyswitchMapTests
{
    /// <summary>Scans a plug-in file "Demo Strings.vst3" in a new folder: the folder and the plug-in's instrument id.</summary>
    private static async Task<(string Root, string Id)> ScanDemoStrings(TestStudio studio)
    {
        // A new temp folder each call; each test deletes it at its end.
        var root = Directory.CreateTempSubdirectory("tortarix-keyswitch").FullName;
        // An empty file is enough for the scan to list the plug-in under the name "Demo Strings".
        File.WriteAllText(Path.Combine(root, "Demo Strings.vst3"), "");
        await studio.Audio.Vst3Provider.ScanAsync([root], (_, _, _) => { });
        return (root, studio.Audio.Vst3Provider.AvailableInstruments.Single(i => i.Name == "Demo Strings").InstrumentId);
    }

    [Fact]
    public Task Plugin_TheCatalogMapOfItsUidIsSetWhenItIsAssigned() => UiSession.Run(async () =>
    {
        using var studio = new TestStudio(("Strings", TrackType.Melodic));
        var (root, id) = await ScanDemoStrings(studio);

        // The stand-in publishes the demo strings map under this plug-in's uid.
        var maps = Directory.CreateDirectory(Path.Combine(root, "catalog", "articulationmaps")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "catalog-data", "articulationmaps", "tortarix-demo-strings.json"),
            Path.Combine(maps, id["vst3:".Length..] + ".json"));
        using var server = new CatalogStandIn(Path.Combine(root, "catalog"));
        var options = Options.Create(new CatalogOptions { Uri = server.BaseUri, ArticulationMapsPath = Path.Combine(root, "maps") });
        // No reference is kept; the assertions see the service's effect only through the keyswitch
        // config.
        _ = new CatalogKeyswitchService(studio.Audio, new CatalogArticulationMapService(new HttpClient(), options),
            new LocalArticulationMapService(options), studio.Bus);

        var track = studio.Project.Tracks[0];
        track.InstrumentId = id;
        studio.Projects.NotifyInstrumentAssigned(track);
        // The map arrives asynchronously: polls up to 250 × 20 ms, about 5 s, before asserting.
        for (var i = 0; i < 250 && !studio.Audio.Vst3KeyswitchConfig.GetMap(id).HasTriggers; i++)
            await Task.Delay(20);

        var map = studio.Audio.Vst3KeyswitchConfig.GetMap(id);
        // These values come from the copied map file.
        Assert.Equal(24, map.DefaultKeyswitch);
        Assert.Equal(26, map.GetKeyswitch(Articulation.Pizzicato));
        Assert.Equal(new CcTrigger(32, 14), map.GetTrigger(Articulation.SulTasto));
        Directory.Delete(root, true);
    });

    [Fact]
    public Task Plugin_TheKeyswitchDialogsAuditionKeysPlayIt() => UiSession.Run(async () =>
    {
        using var studio = new TestStudio(("Strings", TrackType.Melodic));
        var (root, id) = await ScanDemoStrings(studio);
        // The composite includes the VST3 provider, so the scanned plug-in is found by its id.
        var library = new CompositeInstrumentLibrary(new InstrumentLibrary(Options.Create(new CatalogOptions { InstrumentsPath = root }),
            studio.Audio.KiwiSynthManager), studio.Audio.Vst3Provider);
        var track = studio.Project.Tracks[0];
        studio.Audio.InstrumentLoader.Load(track, library.GetAll().Single(i => i.Id == id));
        var chooser = new InstrumentNavigatorButton(library, studio.Audio.InstrumentLoader, studio.Projects, () => track,
            TrackType.Melodic, (IInstrumentCapabilities)studio.Audio.MidiOutput);
        chooser.SyncToTrack(track);
        var window = new Window { Width = 600, Height = 200, Content = chooser };
        window.Show();

        chooser.Children.OfType<Button>().Single(b => b.Content as string == "Keyswitches…").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var dialog = window.OwnedWindows.OfType<KeyswitchConfigDialog>().Single();
        // The audition row shows its keys, and a click on C4 plays the plug-in.
        var audition = dialog.GetVisualDescendants().OfType<KeyswitchPianoStrip>().Last();
        Assert.True(audition.Bounds.Width > 100);
        // The offline render must start before the click so the note is captured when the peak is
        // read.
        Assert.True(studio.Audio.Host.BeginOfflineRender(48000, 2400));
        // At a tenth of the strip's width, 4 px above its bottom edge.
        dialog.MouseDown(audition.TranslatePoint(new Point(audition.Bounds.Width / 10, audition.Bounds.Height - 4), dialog)!.Value, MouseButton.Left);
        Assert.True(StandInHostTests.Peak(studio.Audio.Host) > 0.05f);
        studio.Audio.Host.EndOfflineRender();
        dialog.Close();
        window.Close();
        Directory.Delete(root, true);
    });

    [Fact]
    public void Sfz_AGroupsSwitchAndLabelMakeItsArticulationOnTheNotesPlayed()
    {
        var (host, record) = RecordingHost.Create();
        using var audio = new AudioService(host);
        var track = new Track("Strings");
        audio.InstrumentLoader.Load(track, new InstrumentInfo("bowed", "Bowed", InstrumentFormatType.Sfz,
            Path.Combine(AppContext.BaseDirectory, "Data", "Audio", "bowed.sfz"), GeneralMidiFamily.Strings, "", "", "", Tier.Free, "", "", false, []));

        // The keyswitch map is read from the SFZ file's groups, switches and labels.
        Assert.Equal(new Dictionary<Articulation, int> { [Articulation.Sustain] = 24, [Articulation.Pizzicato] = 25 },
            ((IInstrumentCapabilities)audio.MidiOutput).GetKeyswitchMap(track));
        audio.MidiOutput.NoteOn(track.NativeTrackId, "bowed", 60, 0.8f, Articulation.Pizzicato);
        audio.MidiOutput.NoteOn(track.NativeTrackId, "bowed", 62, 0.8f, Articulation.Sustain);
        // Sample ids are one-based indexes into Loaded; the pizzicato note plays short.wav and the
        // sustain note soft.wav, in that order.
        Assert.Equal(["short.wav", "soft.wav"],
            record.Of("PlaySample").Select(p => Path.GetFileName(record.Loaded[(int)p[1]! - 1])));
    }
}
