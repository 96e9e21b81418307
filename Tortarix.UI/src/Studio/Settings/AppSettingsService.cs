/*
 * Carries values from the settings dialog into the saved UserSettings and the running services,
 * and restores the saved audio device at start-up. Only the output device, instruments path and
 * VST3 scan paths are written to UserSettings before it is saved. Tempo, key, genre and chord
 * complexity go to the project services, and the loop flag goes back to the caller. These project
 * changes run after the save and the library rescan.
 */
using Microsoft.Extensions.Options;
using Tortarix.Audio;
using Tortarix.Catalog;
using Tortarix.Core.Instruments;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Studio.Startup;

namespace Tortarix.UI.Studio.Settings;

/// <summary>Persists and applies user settings: audio, instruments, project defaults.</summary>
internal sealed class AppSettingsService
{
    private readonly AudioService _audio;
    private readonly CatalogOptions _catalogOptions;
    private readonly CompositionService _compositionService;
    private readonly GenreService _genreService;
    private readonly IInstrumentLibrary _instrumentLibrary;
    private readonly ProjectService _projectService;

    public AppSettingsService(
        ProjectService projectService,
        CompositionService compositionService,
        GenreService genreService,
        IInstrumentLibrary instrumentLibrary,
        AudioService audio,
        IOptions<CatalogOptions> catalogOptions)
    {
        _catalogOptions = catalogOptions.Value;
        _projectService = projectService;
        _compositionService = compositionService;
        _genreService = genreService;
        _instrumentLibrary = instrumentLibrary;
        _audio = audio;
    }

    /// <summary>Applies the settings dialog values and saves them to disk.</summary>
    public void Apply(UserSettings settings, SettingsDialogViewModel vm, int previousGenreIndex, ref bool loopEnabled)
    {
        // Audio
        var devices = _audio.GetOutputDevices();
        // An index outside the device list, such as -1, changes neither the live device nor the
        // saved one.
        if (vm.SelectedOutputDeviceIndex >= 0 && vm.SelectedOutputDeviceIndex < devices.Length)
        {
            var device = devices[vm.SelectedOutputDeviceIndex];
            // The device is switched only when it differs from the current one, but it is recorded
            // in settings either way.
            if (device != _audio.GetCurrentOutputDevice())
                _audio.SetOutputDevice(device);
            settings.AudioOutputDevice = device;
        }

        // Instruments
        settings.InstrumentsPath = vm.InstrumentsPath;
        // The instrument library reads its folder from the catalog options, which keep the
        // start-up value unless the new one is written there too.
        if (!string.IsNullOrEmpty(vm.InstrumentsPath))
            _catalogOptions.InstrumentsPath = vm.InstrumentsPath;
        // ToList makes a new list, so the stored settings do not share the dialog's collection.
        settings.Vst3ScanPaths = vm.Vst3ScanPaths.ToList();
        UserSettingsStore.Save(settings);
        // The rescan runs after the catalog options are updated, so it sees the new folder.
        _instrumentLibrary.Rescan();

        // Each project value is compared with the dialog's value first, so an unchanged value
        // causes no service call.
        var project = _projectService.Project;

        // Project defaults
        if (Math.Abs(vm.Bpm - project.Bpm) > 0.01)
            _projectService.SetBpm(vm.Bpm);
        // An out-of-range key index is ignored.
        if (vm.SelectedKeyIndex >= 0 && vm.SelectedKeyIndex < KeyEntry.All.Length
            && KeyEntry.All[vm.SelectedKeyIndex].Key != project.Key)
            _compositionService.ChangeKey(KeyEntry.All[vm.SelectedKeyIndex].Key);
        // The loop state is returned through the ref parameter and is not written to settings.
        loopEnabled = vm.LoopEnabled;
        // The genre is compared with the index the caller passed, not with the project.
        if (vm.SelectedGenreIndex != previousGenreIndex)
            _genreService.SetGenre(vm.SelectedGenreIndex);
        // The dialog index maps directly to the enum value: index 2 becomes the member whose value
        // is 2.
        var complexity = (ChordComplexity)vm.SelectedChordComplexityIndex;
        if (complexity != project.ChordComplexity)
            _compositionService.ChangeChordComplexity(complexity);
    }

    /// <summary>Restores the previously chosen audio device at startup.</summary>
    public void RestoreAudioDevice(UserSettings settings)
    {
        // A null or empty name means no device was saved, so the current device stays.
        if (string.IsNullOrEmpty(settings.AudioOutputDevice)) return;
        _audio.SetOutputDevice(settings.AudioOutputDevice);
    }
}
