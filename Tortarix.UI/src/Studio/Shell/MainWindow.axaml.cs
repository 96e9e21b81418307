/*
 * Builds and runs the studio's main window. The constructor resolves shared services from the
 * container, loads the startup project, starts autosave, and has MainWindowComposer build the
 * editor, arrangement, mixer and generate views. It then wires bus messages, view events and menu
 * handlers to project, composition, transport and storage calls. The workspace tab index is the
 * shared state the tab toggles, keyboard tunnel, master mixer and generate page follow. User
 * settings are loaded once in the constructor, applied when the window opens, saved when panel
 * state or the intro flag changes, and saved again with window geometry on close.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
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
using Tortarix.Genre;
using Tortarix.Projects;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Harmony.Arrangement;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments;
using Tortarix.UI.Instruments.Drums;
using Tortarix.UI.Instruments.Drums.Kiwipulse;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Instruments.Voice;
using Tortarix.UI.Library.Catalog;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.SessionComposer;
using Tortarix.UI.Song.Arrangement;
using Tortarix.UI.Song.Mix;
using Tortarix.UI.Studio;
using Tortarix.UI.Studio.Projects;
using Tortarix.UI.Studio.Settings;
using Tortarix.UI.Studio.Startup;
using Tortarix.UI.Studio.Updates;
using Track = Tortarix.Sequencer.Model.Track;

namespace Tortarix.UI.Studio.Shell;

public partial class MainWindow : Window
{
    /// <summary>
    /// Must match the position of the Generate page in the order InitWorkspaceTabs adds tabs:
    /// editor 0, arrangement 1, mixer 2, generate 3.
    /// </summary>
    private const int GenerateTabIndex = 3;

    private readonly InstrumentActivationService _activation;
    private readonly AudioService _audio;
    private readonly AutoSaveService _autoSave;
    private readonly IMessageBus _bus;
    private readonly CompositionService _compositionService;
    private readonly GenreService _genreService;
    private readonly IInstrumentLibrary _instrumentLibrary;
    private readonly InstrumentTrackLoader _instrumentLoader;
    /// <summary>
    /// Built here rather than resolved, so this window owns the only tunnel instance and routes its
    /// editor keys to the composer's EditorHost.
    /// </summary>
    private readonly KeyboardTunnelService _keyboardTunnel;
    private readonly IKiwipulseHost _kiwipulse;
    private readonly KiwipulseIdleService _kiwipulseIdle;
    private readonly MidiInputService _midiInput;
    private readonly NewProjectController _newProjectController;
    private readonly ProjectService _projectService;
    private readonly ProjectStore _projectStore;
    private readonly RecordingService _recording;
    private readonly AppSettingsService _settingsService;
    private readonly TransportService _transport;
    private readonly IVoiceEngineFactory _voiceEngines;
    private readonly MainWindowComposer _ui;
    private readonly UserSettings _userSettings;
    /// <summary>
    /// Starts true and is passed to the settings dialog; SettingsService.Apply can change it
    /// through its ref parameter.
    /// </summary>
    private bool _loopEnabled = true;
    /// <summary>
    /// Assigned in InitWorkspaceTabs during construction; the event handlers that read it only run
    /// after the constructor has finished.
    /// </summary>
    private WorkspaceHost _workspace = null!;

    /// <summary>
    /// When false, the window neither restores geometry on open nor saves it on close, though other
    /// settings are still saved.
    /// </summary>
    internal bool RemembersWindowGeometry { get; init; } = true;
    /// <summary>
    /// Passed to NewProjectController as its completion callback; being async void, the caller does
    /// not wait for the project to be applied.
    /// </summary>
    private async void ApplyNewProject(NewProjectResult result) => await _projectStore.ApplyNewProjectAsync(result);

    /// <summary>
    /// Resolves no services and does not call InitializeComponent, so every service field stays
    /// unset in an instance built this way.
    /// </summary>
    public MainWindow()
    {
    }

    public MainWindow(
        IServiceProvider services,
        StartupResult? startupResult = null)
    {
        // Loads the XAML first, so the FindControl lookups later in the constructor can find the
        // named controls.
        InitializeComponent();

        Background = KiwiBackgrounds.SkinTile;

        // Publishes this window through the shared WindowHolder, so services resolved from the
        // same container can reach it.
        services.GetRequiredService<WindowHolder>().Window = this;

        _audio = services.GetRequiredService<AudioService>();
        _bus = services.GetRequiredService<IMessageBus>();
        _instrumentLibrary = services.GetRequiredService<IInstrumentLibrary>();
        _projectService = services.GetRequiredService<ProjectService>();
        _compositionService = services.GetRequiredService<CompositionService>();
        _transport = services.GetRequiredService<TransportService>();
        _keyboardTunnel = new KeyboardTunnelService(_transport);
        _projectStore = services.GetRequiredService<ProjectStore>();
        _genreService = services.GetRequiredService<GenreService>();
        _instrumentLoader = services.GetRequiredService<InstrumentTrackLoader>();
        _activation = services.GetRequiredService<InstrumentActivationService>();
        _settingsService = services.GetRequiredService<AppSettingsService>();
        _autoSave = services.GetRequiredService<AutoSaveService>();
        var genreDefaults = services.GetRequiredService<GenreDefaultsApplier>();
        // Resolved eagerly so these services start listening.
        services.GetRequiredService<ChordPreviewService>();
        services.GetRequiredService<CatalogKeyswitchService>();
        services.GetRequiredService<GeneratedMidiRoutingService>();
        services.GetRequiredService<GeneratedTrackService>();
        services.GetRequiredService<AudioDeviceRecoveryService>();
        services.GetRequiredService<SidekickTriggerService>();
        // Attaching to the audio service's sequencer ties playback effects to the same sequencer
        // that the transport and mixer views use.
        services.GetRequiredService<PlaybackEffectService>().Attach(_audio.Sequencer);
        var profiles = services.GetRequiredService<GenreProfileLibrary>();
        var patternStore = services.GetRequiredService<PatternStore>();
        // Chooses the first project from the startup result, with the genre profiles and pattern
        // store as inputs.
        var startupProject = ProjectStore.ResolveStartupProject(startupResult, profiles, patternStore);
        _projectService.LoadProject(startupProject);
        // Autosave is started only after LoadProject, so it begins with the startup project
        // already in place.
        _autoSave.Start();

        // Closing runs the teardown in OnWindowClosed, which saves settings before the audio
        // service is disposed.
        Closed += (_, _) => OnWindowClosed();

        Opened += (_, _) =>
        {
            // _userSettings is assigned later in the constructor, but Opened fires only after
            // construction, so it is loaded by then.
            if (RemembersWindowGeometry)
                ApplyWindowSettings(_userSettings);
            _ui.EditorHost.FocusActiveEditor();
        };

        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty)
                Dispatcher.UIThread.Post(() => _ui.EditorHost.FocusActiveEditor());
        };

        // The editors took the loaded project's track before its instrument was up; once it is,
        // they take it again with its native id.
        _bus.Subscribe<ProjectLoadedMessage>(async _ =>
        {
            await _activation.OnProjectLoadedAsync();
            _compositionService.PublishCurrentState();
        });

        // Read once at construction; nothing in this class updates the menu item later.
        this.FindControl<MenuItem>("ExportAudioItem")!.IsEnabled = _projectStore.CanExportAudio;

        var matcher = services.GetRequiredService<InstrumentMatcher>();
        var fxService = services.GetRequiredService<AudioEffectService>();
        var patternGen = services.GetRequiredService<PatternGeneratorService>();
        var capabilities = services.GetRequiredService<IInstrumentCapabilities>();
        var editorServices = services.GetRequiredService<EditorServices>();
        _recording = services.GetRequiredService<RecordingService>();
        _midiInput = services.GetRequiredService<MidiInputService>();
        var meter = services.GetRequiredService<MixMeteringService>();
        var harmonyService = services.GetRequiredService<MixHarmonizeService>();
        var drumPieceService = services.GetRequiredService<DrumPieceService>();
        var arrangementService = services.GetRequiredService<SongArrangementService>();
        var arrangeService = services.GetRequiredService<ArrangeService>();
        var voiceTrackService = services.GetRequiredService<VoiceTrackService>();
        _voiceEngines = services.GetRequiredService<IVoiceEngineFactory>();
        var audioCapture = services.GetRequiredService<IAudioCapture>();
        // The chained assignment keeps the host in a field, for the idle service, and in a local,
        // for the composer below.
        var kiwipulseHost = _kiwipulse = services.GetRequiredService<IKiwipulseHost>();
        _kiwipulseIdle = new KiwipulseIdleService(kiwipulseHost);
        var kiwipulseKitSync = services.GetRequiredService<KiwipulseKitSync>();
        var arrangementMode = services.GetRequiredService<ArrangementModeService>();

        _ui = new MainWindowComposer(
            _projectService, _compositionService, _audio, _instrumentLibrary,
            capabilities, patternStore, matcher,
            _transport, fxService, patternGen, _genreService, editorServices, _bus,
            _recording, _midiInput,
            meter, harmonyService, drumPieceService, arrangementService,
            arrangeService, voiceTrackService, audioCapture,
            kiwipulseHost, kiwipulseKitSync, arrangementMode);
        // Can only run after the composer exists, because the tunnel sends editor keys to its
        // EditorHost.
        _keyboardTunnel.SetEditorReceiver(_ui.EditorHost);

        // The background update check announces a newer release; installing it is the user's call.
        if (services.GetService<IAppUpdateService>() is { } updates)
            _bus.Subscribe<AppUpdateAvailableMessage>(async _ =>
            {
                // Only a true result from the prompt starts the download; false or a closed dialog
                // leaves the app as it is.
                if (await new UpdatePromptDialog().ShowDialog<bool>(this))
                    await updates.DownloadAndApplyAsync();
            });

        // Title shows the track and its newly assigned instrument.
        _bus.Subscribe<InstrumentAssignedMessage>(msg =>
            Title = $"Tortarix — {msg.Track.Name}: {msg.Track.PluginName}");

        // The callback passes each track whose instrument was picked in a browser to
        // OnInstrumentAssigned, which notifies the project service.
        _ui.InitBrowserControllers(_audio, matcher, track => OnInstrumentAssigned(track));

        _ui.Mixer.AddTrackRequested += () => OnAddTrackAsync();
        _ui.Mixer.AddLayerRequested += leader => OnAddLayerAsync(leader);
        _ui.Mixer.BreakLayerLinkRequested += layer => _projectService.BreakLayerLink(layer);
        _ui.Mixer.RemoveTrackRequested += track => _projectService.RemoveTrack(track);
        // After the editor is opened on the region, the workspace switches to tab 0 so the melody
        // editor holding it is visible.
        _ui.Mixer.OpenEditorRequested += (region, track) =>
        {
            _compositionService.OpenEditor(region, track);
            _workspace.ActiveTabIndex = 0;
        };

        _ui.Arrangement.AddTrackRequested += () => OnAddTrackAsync();
        _ui.Arrangement.OpenEditorRequested += (region, track) =>
        {
            _compositionService.OpenEditor(region, track);
            _workspace.ActiveTabIndex = 0;
        };
        _ui.Arrangement.OpenClipRequested += (track, placement) =>
        {
            // Opens the editor on an arrangement placement instead of a mixer region, then shows
            // the melody editor tab.
            _compositionService.OpenEditorForPlacement(track, placement);
            _workspace.ActiveTabIndex = 0;
        };
        _ui.Arrangement.StructureButtonClicked += () =>
        {
            // A new flyout is made for each click and anchored to the arrangement's structure
            // button.
            var flyout = new SectionStructureFlyout(_ui.Arrangement.StructureButton, _projectService);
            // The arrangement surface is redrawn after a structure change, because the flyout
            // changes the project through the project service.
            flyout.StructureChanged += () => _ui.Arrangement.InvalidateSurface();
            flyout.Show();
        };
        _ui.Arrangement.CopyToAllRequested += (track, section) =>
            _projectService.CopyToAllSections(track, section);

        // Gives the instrument loader the SFZ browser the composer built, so loading can use that
        // browser.
        _instrumentLoader.SfzBrowser = _ui.SfzBrowser;

        _activation.AssignStartupInstrumentsAsync();

        // Genre selection reconciles project defaults to that genre.
        genreDefaults.WireGenreService(_genreService);

        // Passes the bus to the editor host so genre messages can invalidate the editors.
        _ui.EditorHost.WireGenreInvalidation(_bus);

        _ui.Arrangement.GenreService = _genreService;

        _newProjectController = new NewProjectController(
            this,
            GenreEntry.FromLibrary(profiles),
            KeyEntry.All,
            _projectService,
            ApplyNewProject);

        // Tabs are built before the mixer overlay and settings load; both use _ui and _midiInput,
        // which are already assigned.
        InitWorkspaceTabs();
        InitEdgeOverlays();

        // Loaded here, before the window opens, because the Opened handler and the panel restores
        // below read these values.
        _userSettings = UserSettingsStore.Load();
        _settingsService.RestoreAudioDevice(_userSettings); // apply persisted device

        // Restores the keyboard hint's collapsed state, then saves the settings file on each later
        // change so the choice survives restarts.
        _ui.EditorHost.PianoEditor.KeyboardHintCollapsed = _userSettings.KeyboardHintCollapsed;
        _ui.EditorHost.PianoEditor.KeyboardHintCollapsedChanged += collapsed =>
        {
            _userSettings.KeyboardHintCollapsed = collapsed;
            UserSettingsStore.Save(_userSettings);
        };
        // Same restore-then-save pattern as the keyboard hint, for the theory panel.
        _ui.EditorHost.TheoryPanel.Collapsed = _userSettings.TheoryPanelCollapsed;
        _ui.EditorHost.TheoryPanel.CollapsedChanged += collapsed =>
        {
            _userSettings.TheoryPanelCollapsed = collapsed;
            UserSettingsStore.Save(_userSettings);
        };

        this.FindControl<Button>("SessionComposerButton")!.Click += (_, _) =>
            App.Build<SessionComposerWindow>(_audio.MidiOutput).Show(this);

        _ui.SubscribeAll(_bus);
        // Publishes the current composition state after SubscribeAll, so the views subscribed on
        // the line above receive it.
        _compositionService.PublishCurrentState();
        InstallKeyboardTunnel();
        // The status bar is built in code and placed in the XAML host, with the project,
        // composition and bus it displays from.
        this.FindControl<ContentControl>("StatusBarHost")!.Content = new CaptionStatusBar(_projectService, _compositionService, _bus);
        _bus.Subscribe<ProjectLoadedMessage>(msg =>
        {
            // Both this handler and the instrument-assigned handler set Title, so whichever
            // message arrives last decides the title text.
            Title = $"Tortarix — {msg.Project.Name}";
            SetLabel("WindowTitleText", msg.Project.Name);
        });
        // Redraws the window when the palette's theme changes, so brushes taken from the palette
        // are painted again.
        KiwiPalette.ThemeChanged += () => InvalidateVisual();

        // First launch only: show the Intro Guide once; completing it sets
        // the persisted flag so it never returns.
        if (!_userSettings.IntroCompleted)
            Opened += OnShowIntroGuide;
    }

    /// <summary>
    /// Maximized takes precedence, and width and height are ignored then. Otherwise size and
    /// position are restored only when both saved dimensions are positive; for example, a width of
    /// 0 keeps the XAML default size and position. Position is cast to int, so a saved X of 120.7
    /// becomes 120.
    /// </summary>
    private void ApplyWindowSettings(UserSettings settings)
    {
        if (settings.WindowMaximized)
            WindowState = WindowState.Maximized;
        else if (settings.WindowWidth > 0 && settings.WindowHeight > 0)
        {
            Width = settings.WindowWidth;
            Height = settings.WindowHeight;
            Position = new PixelPoint((int)settings.WindowX, (int)settings.WindowY);
        }
    }

    private void InitEdgeOverlays()
    {
        // Puts the track mixer into the XAML host, outside the workspace tabs, so it stays visible
        // whichever tab is active.
        this.FindControl<ContentControl>("MixerHost")!.Content = _ui.Mixer;
    }

    /// <summary>
    /// Takes a workspace tab index in the order InitWorkspaceTabs adds tabs; the toggle bar follows
    /// the change through ActiveTabChanged.
    /// </summary>
    internal void ShowWorkspaceTab(int index) => _workspace.ActiveTabIndex = index;

    private void InitWorkspaceTabs()
    {
        // Tabs are added in a fixed order, and the index constants, toggles and Setup lambdas
        // elsewhere rely on that order.
        _workspace = this.FindControl<WorkspaceHost>("Workspace")!;
        _workspace.AddTab(_ui.EditorHost);
        _workspace.AddTab(_ui.Arrangement);
        // The master mixer can scroll only horizontally; vertical scrolling is disabled, so it
        // gets the tab's full height.
        _workspace.AddTab(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _ui.MasterMixer
        });
        _workspace.AddTab(_ui.GeneratePage);
        _workspace.ActiveTabChanged += tabIndex =>
        {
            // Switching to Generate gives it the current editor only when that editor is melodic;
            // any other editor becomes null through the as cast.
            if (tabIndex == GenerateTabIndex)
                _ui.GeneratePage.ActiveEditor = _ui.EditorHost.ActiveEditor as IMelodicEditor;
        };

        var iconPaths = new[]
        {
            "M 4,2 V 11 M 4,11 m -2,0 a 2,1.6 0 1,0 4,0 a 2,1.6 0 1,0 -4,0 M 4,2 L 12,4",
            "M 1,3 H 7 M 9,3 H 15 M 1,8 H 11 M 13,8 H 15 M 1,13 H 5 M 7,13 H 15",
            "M 3,2 V 14 M 1,6 H 5 M 8,2 V 14 M 6,10 H 10 M 13,2 V 14 M 11,8 H 15",
            "M 2,3 H 4 M 6,3 H 8 M 12,3 H 14 M 2,7 H 5 M 9,7 H 11 M 2,11 H 3 M 5,11 H 6 M 8,11 H 9 M 11,11 H 12 M 14,11 H 15"
        };

        // Only the first toggle starts checked, matching tab 0, which is active when the workspace
        // starts.
        var melodyToggle      = MakeWorkspaceTabToggle("Melody Editor",                           Geometry.Parse(iconPaths[0]), isFirst: true);
        var arrangementToggle = MakeWorkspaceTabToggle("Arrangement",                             Geometry.Parse(iconPaths[1]), isFirst: false);
        var mixerToggle       = MakeWorkspaceTabToggle("Mixer — levels, pan, spectrum + EQ",       Geometry.Parse(iconPaths[2]), isFirst: false);
        var generateToggle    = MakeWorkspaceTabToggle("Generate — melody, bass, groove and pad on one screen", Geometry.Parse(iconPaths[3]), isFirst: false);
        var tabToggles        = new[] { melodyToggle, arrangementToggle, mixerToggle, generateToggle };

        melodyToggle.Toggled      += isOn => SelectWorkspaceTab(tabToggles, 0, isOn);
        arrangementToggle.Toggled += isOn => SelectWorkspaceTab(tabToggles, 1, isOn);
        mixerToggle.Toggled       += isOn => SelectWorkspaceTab(tabToggles, 2, isOn);
        // Each toggle is bound to its tab index; Generate uses the constant so it stays in step
        // with the check above.
        generateToggle.Toggled    += isOn => SelectWorkspaceTab(tabToggles, GenerateTabIndex, isOn);

        var tabBarPanel = new StackPanel
            { Orientation = Avalonia.Layout.Orientation.Horizontal,
              Spacing = 4,
              VerticalAlignment = VerticalAlignment.Center };
        tabBarPanel.Children.Add(melodyToggle);
        tabBarPanel.Children.Add(arrangementToggle);
        tabBarPanel.Children.Add(mixerToggle);
        tabBarPanel.Children.Add(generateToggle);
        tabBarPanel.Children.Add(MakeBarSeparator());

        // Transport buttons are not focusable, so clicking them leaves keyboard focus in the
        // active editor.
        var playButton = new Button
        {
            Width = 32,
            Height = 28,
            Focusable = false,
            Content = new PathIcon
            {
                Width = 10,
                Height = 10,
                Data = Geometry.Parse("M 0,0 L 10,5 L 0,10 Z")
            }
        };
        ToolTip.SetTip(playButton, "Play");
        playButton.Click += OnPlay;

        var stopButton = new Button
        {
            Width = 32,
            Height = 28,
            Focusable = false,
            Content = new Rectangle
            {
                Width = 10,
                Height = 10,
                Fill = KiwiStyle.MakeBrush(KiwiPalette.Text)
            }
        };
        ToolTip.SetTip(stopButton, "Stop");
        stopButton.Click += OnStop;

        var recordButton = new Button
        {
            Width = 32,
            Height = 28,
            Focusable = false,
            Content = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = KiwiStyle.MakeBrush(KiwiPalette.Active.Poor)
            }
        };
        // Checked once when the tab bar is built; the button stays as set here even if a device is
        // plugged in later.
        var hasMidiDevice = _midiInput.GetAvailableDevices().Count > 0;
        recordButton.IsEnabled = hasMidiDevice;
        ToolTip.SetTip(recordButton,
            hasMidiDevice
                ? "Record — show recording controls"
                : "Record — connect a MIDI device to enable recording");
        // The record button shows or hides the editor's recording toolbar; it does not start
        // recording itself.
        recordButton.Click += (_, _) =>
        {
            var toolbar = _ui.EditorHost.RecordingToolbar;
            if (toolbar is not null) toolbar.IsVisible = !toolbar.IsVisible;
        };

        tabBarPanel.Children.Add(playButton);
        tabBarPanel.Children.Add(stopButton);
        tabBarPanel.Children.Add(recordButton);
        // When the editor provides a recording toolbar, it is moved into the tab bar with a
        // separator bound to its visibility, so the separator hides with it.
        if (_ui.EditorHost.RecordingToolbar is { } recToolbar)
        {
            var recSep = MakeBarSeparator();
            recSep.Bind(IsVisibleProperty, recToolbar.GetObservable(IsVisibleProperty));
            tabBarPanel.Children.Add(recSep);
            tabBarPanel.Children.Add(recToolbar);
        }

        var composeToolbar = new ComposeToolbar { Child = tabBarPanel };
        this.FindControl<ContentControl>("WorkspaceToolbarHost")!.Content = composeToolbar;

        // This second handler also runs when code changes the tab, for example through
        // ShowWorkspaceTab or the intro guide. SuppressEvents stops the IsChecked writes from
        // raising Toggled and calling SelectWorkspaceTab again. The keyboard tunnel learns when
        // the arrangement is active, and the master mixer's view model is active only on tab 2.
        _workspace.ActiveTabChanged += tabIndex =>
        {
            _keyboardTunnel.IsArrangementActive = tabIndex == 1;
            _ui.MasterMixer.VM.IsActive = tabIndex == 2;
            for (int i = 0; i < tabToggles.Length; i++)
            {
                tabToggles[i].SuppressEvents = true;
                tabToggles[i].IsChecked = i == tabIndex;
                tabToggles[i].SuppressEvents = false;
            }
        };
    }

    /// <summary>
    /// Builds a 16 by 16 stroked icon, with no fill, from the given geometry, wrapped in a toggle;
    /// isFirst decides the starting check state.
    /// </summary>
    private static KiwiIconToggle MakeWorkspaceTabToggle(string tooltip, Geometry icon, bool isFirst)
    {
        var path = new Avalonia.Controls.Shapes.Path
        {
            Data          = icon,
            Stroke        = Brush.Parse(KiwiPalette.Text),
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin    = PenLineJoin.Round,
            Fill          = null,
            Width         = 16,
            Height        = 16,
            Stretch       = Stretch.Uniform
        };

        var toggle = new KiwiIconToggle
        {
            IconContent        = path,
            IsChecked          = isFirst,
            VerticalAlignment  = VerticalAlignment.Center
        };
        ToolTip.SetTip(toggle, tooltip);
        return toggle;
    }

    /// <summary>
    /// Makes the toggles act as radio buttons. Clicking the checked toggle raises isOn false, and
    /// the toggle is re-checked without changing tabs. For example, clicking Arrangement while
    /// Melody is active raises isOn true for index 1; toggle 0 is unchecked silently and the
    /// workspace switches to tab 1, after which the ActiveTabChanged handler checks the same states
    /// again.
    /// </summary>
    private void SelectWorkspaceTab(KiwiIconToggle[] toggles, int targetIndex, bool isOn)
    {
        if (!isOn)
        {
            // Prevent toggling off the active tab directly — restore it
            toggles[targetIndex].SuppressEvents = true;
            toggles[targetIndex].IsChecked = true;
            toggles[targetIndex].SuppressEvents = false;
            return;
        }

        // Uncheck all other toggles before switching
        for (int i = 0; i < toggles.Length; i++)
        {
            if (i != targetIndex)
            {
                toggles[i].SuppressEvents = true;
                toggles[i].IsChecked = false;
                toggles[i].SuppressEvents = false;
            }
        }

        _workspace.ActiveTabIndex = targetIndex;
    }

    /// <summary>
    /// A one-pixel vertical rule in the palette's border color, used between groups in the tab bar.
    /// </summary>
    private static Border MakeBarSeparator() => new()
    {
        Width = 1,
        Margin = new Thickness(4, 4),
        Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Border)
    };

    /// <summary>
    /// Tunnel keyboard input to the keyboard tunnel service before the
    /// focused control sees it.
    /// </summary>
    private void InstallKeyboardTunnel()
    {
        // The Tunnel strategy runs OnTunnelKeyDown on the window before any focused child sees the
        // key; setting Handled there stops the key from reaching the child.
        AddHandler(KeyDownEvent, OnTunnelKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// A null dialog result means the user cancelled. Generated tracks go through their own dialog,
    /// and every other type is added directly and then selected.
    /// </summary>
    private async void OnAddTrackAsync()
    {
        var dialog = new AddTrackDialog(new AddTrackDialogViewModel(_voiceEngines));
        var result = await dialog.ShowDialog<AddTrackResult?>(this);
        if (result is null)
            return;

        if (result.Type == TrackType.Generated)
        {
            await OnAddGeneratedTrackAsync();
            return;
        }

        var track = _projectService.AddTrack(result.Name, result.Type);
        _compositionService.SelectTrack(track);
    }

    /// <summary>
    /// Only melodic tracks that are not themselves generated can serve as masters, so generated
    /// tracks are not derived from other generated tracks here. With no such track, it returns
    /// without showing the dialog.
    /// </summary>
    private async System.Threading.Tasks.Task OnAddGeneratedTrackAsync()
    {
        var eligible = _projectService.Project.Tracks
            .Where(t => t.Derivation is not GeneratedDerivation && t.Type == TrackType.Melodic)
            .ToList();

        if (eligible.Count == 0)
            return;

        var dialog = new AddGeneratedTrackDialog(eligible);
        if (await dialog.ShowDialog<AddGeneratedTrackResult?>(this) is not { } result)
            return;

        // The chosen master is looked up in the eligible list, so an id outside that list adds
        // nothing.
        var master = eligible.FirstOrDefault(t => t.Id == result.MasterTrackId);
        if (master is null)
            return;

        var derived = _projectService.AddGeneratedTrack(master, result.RecipeId);
        _compositionService.SelectTrack(derived);
    }

    /// <summary>
    /// Adds a linked layer of the leader with the name and semitone offset from the dialog, then
    /// selects it; cancelling adds nothing.
    /// </summary>
    private async void OnAddLayerAsync(Track leader)
    {
        var dialog = new AddLayerDialog(leader);
        var result = await dialog.ShowDialog<AddLayerResult?>(this);
        if (result is null)
            return;

        var layer = _projectService.AddLayer(leader, result.Name, result.SemitoneOffset);
        _compositionService.SelectTrack(layer);
    }

    private async void OnAppSettings(object? sender, RoutedEventArgs e)
    {
        // The dialog reads _userSettings and OK writes its values there, so the window's own saves
        // of its geometry and panel state keep them.
        var settings = _userSettings;
        var project = _projectService.Project;
        // FindIndex gives -1 when the project's key is not in KeyEntry.All, and that value is
        // passed to the dialog unchanged.
        int keyIndex = Array.FindIndex(KeyEntry.All, k => k.Key == project.Key);
        var previousGenreIndex = _genreService.ActiveGenreIndex;
        var outputDevices = _audio.GetOutputDevices();
        var currentDevice = _audio.GetCurrentOutputDevice();
        int currentDeviceIndex = Array.FindIndex(outputDevices, d => d == currentDevice);
        // An unmatched current device falls back to the first listed device; with no devices the
        // index stays -1.
        if (currentDeviceIndex < 0 && outputDevices.Length > 0)
            currentDeviceIndex = 0;

        var dialog = new SettingsDialog(
            settings, _audio.Vst3Provider, _instrumentLibrary, project.Bpm, keyIndex, _loopEnabled,
            _genreService.GenreNames, previousGenreIndex, (int)project.ChordComplexity,
            _ui.EditorHost.GetOverlayToggles(),
            () => _ui.EditorHost.PianoEditor.RefreshAll(),
            outputDevices, currentDeviceIndex);

        var result = await dialog.ShowDialog<bool?>(this);
        // Both false and null, such as closing the window, leave settings unapplied; only true
        // goes on to Apply.
        if (result != true)
            return;

        // The previous genre index is passed so Apply can compare it with the dialog's choice; the
        // ref lets Apply write back the loop flag.
        _settingsService.Apply(settings, dialog.VM, previousGenreIndex, ref _loopEnabled);
    }

    private async void OnExportAudio(object? sender, RoutedEventArgs e)
    {
        await _projectStore.ExportAudioAsync();
    }

    private async void OnExportMidi(object? sender, RoutedEventArgs e)
    {
        await _projectStore.ExportMidiAsync();
    }

    private async void OnGetInstruments(object? sender, RoutedEventArgs e)
    {
        await OpenCatalogBrowserAsync();
    }

    private async void OnImportMidi(object? sender, RoutedEventArgs e)
    {
        await _projectStore.ImportMidiAsync();
    }

    /// <summary>
    /// Runs after a track's instrument has been assigned.
    /// </summary>
    private void OnInstrumentAssigned(Track track) => _projectService.NotifyInstrumentAssigned(track);

    /// <summary>
    /// New projects are handled by the controller built in the constructor, which ends by calling
    /// ApplyNewProject.
    /// </summary>
    private void OnNewProject(object? sender, RoutedEventArgs e)
    {
        _newProjectController.OnNewProject(sender, e);
    }

    private async void OnOpenProject(object? sender, RoutedEventArgs e)
    {
        await _projectStore.OpenAsync();
    }

    private void OnPlay(object? sender, RoutedEventArgs e)
    {
        // Play always starts the full song through the transport, whichever tab is active.
        _transport.PlayFullSong();
    }

    private async void OnSaveProject(object? sender, RoutedEventArgs e)
    {
        await _projectStore.SaveAsync();
    }

    /// <summary>
    /// Unsubscribes first, so the guide is shown at most once per window even if Opened fires
    /// again. The Arrangement step switches to tab 1 while it is shown and back to tab 0 afterward.
    /// </summary>
    private void OnShowIntroGuide(object? sender, EventArgs e)
    {
        Opened -= OnShowIntroGuide;
        var guide = new IntroGuide(
            [
                new IntroStep
                {
                    Title = "Chord Progression",
                    Description = "This strip shows your song's chord progression. It defines the DNA of your song — every editor and generator builds on it.",
                    Target = _ui.EditorHost.PianoEditor.ChordStrip
                },
                new IntroStep
                {
                    Title = "Flow Pad",
                    Description = "Pick chords here. The pad suggests what sounds good next based on music theory, so you always land on something that fits.",
                    Target = _ui.EditorHost.TheoryPanel.FlowChordPad
                },
                new IntroStep
                {
                    Title = "Piano Roll",
                    Description = "Write melodies note by note. Notes that fit your harmony are highlighted.",
                    Target = _ui.EditorHost.PianoEditor
                },
                new IntroStep
                {
                    Title = "Note Suggestions",
                    Description = "Click ✱ to show next-note candidates at your cursor. Each one is labelled with what it does musically — \"comes home\", \"builds tension\" — so you learn why a note works, not just that it does.",
                    Target = _ui.EditorHost.PianoEditor.ComposeToolsPanel
                },
                new IntroStep
                {
                    Title = "Get Inspired",
                    Description = "Stuck? Type a rough idea and get suggestions to spark inspiration.",
                    Target = _ui.EditorHost.GeneratorPanelRoot
                },
                new IntroStep
                {
                    Title = "Mixer",
                    Description = "Each track has volume, mute, and solo. Click + to add instruments.",
                    Target = _ui.Mixer
                },
                new IntroStep
                {
                    Title = "Arrangement",
                    Description = "Structure your song into sections. Drag to reorder, double-click to edit.",
                    Target = _ui.Arrangement,
                    Setup = () => _workspace.ActiveTabIndex = 1,
                    Teardown = () => _workspace.ActiveTabIndex = 0
                }
            ],
            () =>
            {
                // Completion saves the flag straight away, returns to the editor tab, focuses the
                // editor and then offers the instrument catalog.
                _userSettings.IntroCompleted = true;
                UserSettingsStore.Save(_userSettings);
                _workspace.ActiveTabIndex = 0;
                _ui.EditorHost.FocusActiveEditor();
                ShowCatalogOffer();
            });

        // The window's current content is moved into a new Panel with the guide added after it, so
        // the guide draws above the whole window. The panel stays as the window content after the
        // guide ends.
        var wrapper = Content as Control;
        var overlay = new Panel();
        Content = overlay;
        if (wrapper is not null)
            overlay.Children.Add(wrapper);
        overlay.Children.Add(guide);
        guide.Start();
        guide.Focus();
    }

    private void OnStop(object? sender, RoutedEventArgs e)
    {
        // Recording is stopped before the transport so any take ends while playback is still
        // running.
        _recording.StopRecording();
        _transport.Stop();
    }

    private void OnTunnelKeyDown(object? sender, KeyEventArgs e)
    {
        // FocusManager can be null, in which case the tunnel receives a null focused element; its
        // result decides whether the key stops here.
        e.Handled = _keyboardTunnel.HandleTunnelKey(e, FocusManager?.GetFocusedElement());
    }

    /// <summary>
    /// Geometry is saved first, while Bounds and Position still describe the window; the audio
    /// service is disposed last, after the services that use it are stopped.
    /// </summary>
    private void OnWindowClosed()
    {
        if (RemembersWindowGeometry)
            SaveWindowSettings();
        _autoSave.Shutdown();
        _compositionService.Stop();
        _kiwipulseIdle.Dispose();
        _audio.Dispose();
    }

    private async System.Threading.Tasks.Task OpenCatalogBrowserAsync()
    {
        var view = new CatalogBrowserView();
        // Resolved from the static App.Services rather than the constructor's provider.
        var pm = App.Services.GetRequiredService<IPackageManager>();
        var controller = new CatalogBrowserController(view, () => { }, pm, _instrumentLibrary);
        view.Controller = controller;
        var dlg = new CatalogBrowserDialog(view);
        await dlg.ShowDialog(this);
        // The library is rescanned after the dialog closes, so instruments installed from the
        // browser are picked up.
        _instrumentLibrary.Rescan();
    }

    private void SaveWindowSettings()
    {
        // Size and position are saved only in the Normal state, so a maximized or minimized window
        // keeps the last normal geometry for the next launch.
        _userSettings.WindowMaximized = WindowState == WindowState.Maximized;
        if (WindowState == WindowState.Normal)
        {
            _userSettings.WindowWidth = Bounds.Width;
            _userSettings.WindowHeight = Bounds.Height;
            _userSettings.WindowX = Position.X;
            _userSettings.WindowY = Position.Y;
        }

        UserSettingsStore.Save(_userSettings);
    }

    private void SetLabel(string name, string text)
    {
        // A missing control or a control of another type is ignored.
        if (this.FindControl<TextBlock>(name) is { } label)
            label.Text = text;
    }

    /// <summary>
    /// The catalog browser opens only when the offer dialog returns true.
    /// </summary>
    private async void ShowCatalogOffer()
    {
        var offer = new CatalogOfferDialog();
        if (!await offer.ShowDialog<bool>(this))
            return;

        await OpenCatalogBrowserAsync();
    }
}
