using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Microsoft.Extensions.Options;
using Tortarix.Catalog;
using Tortarix.Catalog.Instruments;
using Tortarix.Genre;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Studio.Projects;
using Tortarix.UI.Studio.Settings;
using Tortarix.UI.Studio.Startup;
using Xunit;

namespace Tortarix.Tests.UI.Studio;

public class SettingsTests
{
    [Fact]
    public Task SettingsDialog_AppliesTheProjectValuesAndSavesTheRest() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic));
        // A folder path unique to this run, so no other run's instrument files are read.
        var options = Options.Create(new CatalogOptions { InstrumentsPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) });
        var library = new InstrumentLibrary(options, studio.Audio.KiwiSynthManager);
        var genres = new GenreService(new GenreProfileLibrary(), studio.Projects, studio.Bus);
        var devices = studio.Audio.GetOutputDevices();
        var settings = UserSettingsStore.Load();
        var dialog = new SettingsDialog(settings, studio.Audio.Vst3Provider, library, studio.Project.Bpm, 0, false,
            genres.GenreNames, genres.ActiveGenreIndex, outputDeviceNames: devices, selectedOutputDeviceIndex: 0);
        dialog.Show();
        var controls = dialog.GetLogicalDescendants().ToList();
        // Single() fails the test if the dialog ever shows a second numeric field, rather than
        // setting the wrong one.
        controls.OfType<NumericUpDown>().Single().Value = 96;
        controls.OfType<KeySelector>().Single().SelectedIndex = 14;
        // The chord combo is found by one of its item texts. Index 1 must be the entry asserted
        // below as Sevenths.
        controls.OfType<KiwiComboBox>().First(c => c.Items.Contains("Sevenths (Cmaj7, Am7)")).SelectedIndex = 1;
        controls.OfType<Button>().Single(b => "OK".Equals(b.Content)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // Starts true, so the false asserted below can only come from Apply writing through the
        // ref.
        var loop = true;
        new AppSettingsService(studio.Projects, studio.Composition, genres, library, studio.Audio, options)
            .Apply(settings, dialog.VM, genres.ActiveGenreIndex, ref loop);

        Assert.Equal((96d, KeyEntry.All[14].Key, ChordComplexity.Sevenths, false),
            (studio.Project.Bpm, studio.Project.Key, studio.Project.ChordComplexity, loop));
        // Loading again from the store shows the values were written out, not only held in memory.
        var saved = UserSettingsStore.Load();
        Assert.Equal(devices[0], saved.AudioOutputDevice);
        // No scan folders were saved before, so the platform's standard ones were offered and kept.
        Assert.Contains(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".vst3"), saved.Vst3ScanPaths);
    });
}
