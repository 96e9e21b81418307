/*
 * Builds the studio's main panels from injected services and exposes them as properties for the
 * shell to place. The constructor creates the editor host, an arrangement host holding a sectioned
 * grid and a free-form grid, a track mixer, a master mixer and the generate page, and connects all
 * but the editor host to the message bus as soon as each is built. The plugin, SFZ and catalog
 * browser controllers are created later by InitBrowserControllers, so those three properties stay
 * null until it runs. SubscribeAll forwards the bus to the editor host only, which is the one
 * panel the constructor does not connect.
 */
using System;
using Avalonia.Controls;
using Tortarix.Audio;
using Tortarix.Audio.Effects;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Audio.Midi;
using Tortarix.Audio.Mix;
using Tortarix.Audio.Voice;
using Tortarix.Catalog.Instruments;
using Tortarix.Catalog.Patterns;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Instruments.Drums;
using Tortarix.UI.Instruments.Drums.Kiwipulse;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Harmony.Arrangement;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.Voice;
using Tortarix.UI.Library.Catalog;
using Tortarix.UI.Library.Plugins;
using Tortarix.UI.Library.Samples;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Song.Arrangement;
using Tortarix.UI.Song.Generate;
using Tortarix.UI.Song.Mix;
using Tortarix.UI.Studio.Projects;
using Tortarix.UI.Studio.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace Tortarix.UI.Studio.Shell;

internal sealed class MainWindowComposer
{
    private readonly CompositionService _compositionService;
    private readonly IInstrumentLibrary _instrumentLibrary;

    public MainWindowComposer(
        ProjectService projectService,
        CompositionService compositionService,
        AudioService audio,
        IInstrumentLibrary instrumentLibrary,
        IInstrumentCapabilities instrumentCapabilities,
        PatternStore patternStore,
        InstrumentMatcher instrumentMatcher,
        TransportService transport,
        AudioEffectService audioEffectService,
        PatternGeneratorService generatorService,
        GenreService genreService,
        EditorServices editorServices,
        IMessageBus bus,
        RecordingService recordingService,
        MidiInputService midiInputService,
        MixMeteringService meteringService,
        MixHarmonizeService harmonizeService,
        DrumPieceService drumPieces,
        SongArrangementService arrangementService,
        ArrangeService arrangeService,
        VoiceTrackService voiceTrackService,
        IAudioCapture audioCapture,
        IKiwipulseHost kiwipulse,
        KiwipulseKitSync kiwipulseKitSync,
        ArrangementModeService arrangementMode)
    {
        _compositionService = compositionService;
        _instrumentLibrary = instrumentLibrary;
        PatternStore = patternStore;

        EditorHost = new EditorHost(
            projectService, compositionService, audio, instrumentLibrary, instrumentCapabilities,
            patternStore, transport, audioEffectService, generatorService, genreService,
            editorServices, bus, recordingService, midiInputService, drumPieces, arrangementService,
            voiceTrackService, audioCapture, kiwipulse, kiwipulseKitSync);

        // Both grids get the same project, composition and bus services, and ArrangementHost takes
        // the arrangement mode service alongside them.
        var arrangement = new ArrangementGrid(projectService, compositionService, bus);
        var freeForm = new FreeFormArrangementGrid(projectService, compositionService, bus);
        Arrangement = new ArrangementHost(arrangement, freeForm, arrangementMode);
        Arrangement.Connect(bus);

        var mixerViewModel = new TrackMixerViewModel(
            projectService, compositionService, audioEffectService);
        Mixer = new TrackMixerPanel(mixerViewModel);
        Mixer.Connect(bus);

        var masterMixerViewModel = new MasterMixerViewModel(
            projectService, compositionService, audioEffectService, meteringService,
            harmonizeService);

        MasterMixer = new MasterMixerView(masterMixerViewModel);
        MasterMixer.Connect(bus);

        var generatePageViewModel = new GeneratePageViewModel(
            arrangeService, arrangementService, compositionService, transport);
        GeneratePage = new GeneratePage(generatePageViewModel);
        GeneratePage.Connect(bus);
    }

    public ArrangementHost Arrangement { get; }
    /// <summary>
    /// Null until InitBrowserControllers runs, and the same holds for PluginBrowser and SfzBrowser.
    /// </summary>
    public CatalogBrowserController? CatalogBrowser { get; private set; }
    public EditorHost EditorHost { get; }
    public GeneratePage GeneratePage { get; }
    public TrackMixerPanel Mixer { get; }
    public MasterMixerView MasterMixer { get; }
    public PatternStore PatternStore { get; }
    public PluginBrowserController? PluginBrowser { get; private set; }
    public SfzBrowserController? SfzBrowser { get; private set; }

    public void InitBrowserControllers(
        AudioService audio,
        InstrumentMatcher matcher,
        Action<Track> onInstrumentAssigned)
    {
        var pluginBrowserView = new PluginBrowserView();
        // The current track is read through lambdas each time they run, so the controller acts on
        // whichever track is selected then, not on the one selected at init. The scan paths are
        // reloaded from the user settings on every call.
        PluginBrowser = new PluginBrowserController(
            pluginBrowserView,
            () => _compositionService.CurrentTrack,
            audio.Vst3Provider,
            () => onInstrumentAssigned(_compositionService.CurrentTrack),
            () => UserSettingsStore.Load().Vst3ScanPaths);
        // The view and its controller point at each other, so the view's Controller is set only
        // after the controller exists.
        pluginBrowserView.Controller = PluginBrowser;

        // The SFZ view is the named child "SfzView" inside the plugin browser view rather than a
        // view of its own, and the null-forgiving operator assumes that child is present.
        var sfzView = pluginBrowserView.FindControl<SfzBrowserView>("SfzView")!;
        // This controller gets onInstrumentAssigned directly and passes it a track itself, while
        // the plugin controller's callback supplies the composition's current track.
        SfzBrowser = new SfzBrowserController(
            sfzView, () => _compositionService.CurrentTrack, _instrumentLibrary,
            audio.InstrumentLoader, onInstrumentAssigned, matcher);
        sfzView.Controller = SfzBrowser;

        var catalogView = new CatalogBrowserView();
        // The package manager is resolved from the app's service provider here instead of coming
        // in through the constructor.
        var packageManager = App.Services.GetRequiredService<IPackageManager>();
        // The rescan callback dereferences PluginBrowser with the null-forgiving operator, which
        // depends on that controller having been assigned earlier in this method.
        CatalogBrowser = new CatalogBrowserController(
            catalogView,
            () => PluginBrowser!.OnRescanPluginsAsync(),
            packageManager,
            _instrumentLibrary);
        catalogView.Controller = CatalogBrowser;
    }

    public void SubscribeAll(IMessageBus bus) => EditorHost.SubscribeAll(bus);
}
