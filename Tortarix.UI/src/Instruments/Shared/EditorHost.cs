/*
 * Shows one instrument editor at a time and rebuilds the panels around it whenever a track or
 * section change arrives. The constructor has EditorSet build every editor, takes the piano roll
 * as the starting editor, and wires it into the compose-assist panel, the generator panel, the
 * sound-design drawer and the layout. It does this through the same steps that SwitchEditor later
 * repeats for whichever editor a track type selects. ActiveEditor, the layout's editor slot and
 * the binder's bound editor are the shared state those steps must keep in agreement. Keys go first
 * to the reroll controller, then to the active editor, then to the theory panel.
 */
using Avalonia.Controls;
using Tortarix.Audio;
using Tortarix.Audio.Effects;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Audio.Midi;
using Tortarix.Audio.Voice;
using Tortarix.Catalog.Patterns;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Projects;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Effects;
using Tortarix.UI.Harmony.Arrangement;
using Tortarix.UI.Harmony.Melody;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.AudioClip;
using Tortarix.UI.Instruments.Drums;
using Tortarix.UI.Instruments.Drums.Kiwipulse;
using Tortarix.UI.Instruments.Generated;
using Tortarix.UI.Instruments.Guitar;
using Tortarix.UI.Instruments.Contour;
using Tortarix.UI.Instruments.Piano;
using Tortarix.UI.Instruments.Shared.Hosting;
using Tortarix.UI.Instruments.Strings;
using Tortarix.UI.Instruments.Voice;
using Tortarix.UI.Instruments.Wind;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Hosts the active instrument editor, switching by track type, and applies the current
/// project's effect chain (and its per-track overrides) based on the selected track/section.
/// <para>Composes a <see cref="EditorSet"/> (the per-instrument editors and their panels),
/// a <see cref="MelodicEditorBinder"/> (cross-cutting wiring onto melodic editors), and an
/// <see cref="EditorWorkspaceLayout"/> (the structural chrome around the editor); keeps
/// track/section-type switching (<c>SwitchEditor</c>).</para>
/// </summary>
internal sealed class EditorHost : ContentControl, IKeyboardReceiver
{
    private readonly AutomationLaneController _automationController;
    private readonly EditorSet _editors;
    private readonly GeneratorPanel _generatorPanel;
    private readonly PatternGeneratorService _generatorService;
    private readonly ContourCoordinator _contourCoordinator;
    private readonly EffectsCoordinator _effectsCoordinator;
    private readonly EditorWorkspaceLayout _layout;
    private readonly RecommendationCoordinator _recommendation;
    private readonly LockOnClickController _lockOnClickController = new();
    private readonly MelodicEditorBinder _binder;
    private readonly EditorVisuals _visuals;
    private readonly GuideOverlayController _guideOverlayController;
    private readonly RerollController _rerollController;
    /// <summary>
    /// Holds the scrolled theory panel; the ToggleablePanel below wraps it so the compose-assist
    /// column can collapse.
    /// </summary>
    private readonly DockPanel _composeAssistContent;
    private readonly ToggleablePanel _composeAssistPanel;
    private readonly ContourEditorPanel _contourPanel;
    private readonly SoundDesignDrawer _soundDesignDrawer;
    /// <summary>The SOUND DESIGN form for a voice track.</summary>
    private readonly VoiceTakePanel _voiceTakePanel;
    /// <summary>
    /// The same control as the compose-assist panel. SwitchEditor sets its visibility, and
    /// HandleKeyDown reads that visibility to decide whether the theory panel may take a key.
    /// </summary>
    private readonly Control _theoryHost;
    /// <summary>
    /// Starts as the piano roll and changes only in SwitchEditor, so it is non-null from the end of
    /// the constructor onward.
    /// </summary>
    public IPatternEditor ActiveEditor { get; private set; }
    /// <summary>The AUTO trigger row (LOCK ON, continue/extend).</summary>
    public Control AutoControls => _lockOnClickController.AutoControls;
    public AudioClipEditor AudioClipEditor { get; }
    /// <summary>The audio host's effect controls, through which the effects coordinator applies the selection's chain.</summary>
    internal AudioEffectService AudioEffects { get; }
    public GeneratedTrackEditor GeneratedTrackEditor { get; }
    public DrumPatternPicker DrumPatternPicker { get; }
    public GuitarEditorV2 GuitarEditorV2 { get; }
    internal Control GeneratorPanelRoot => _generatorPanel.Panel;
    internal EffectStrip EffectStrip { get; }
    /// <summary>The MIDI recording controls. Exposed for the transport bar, which carries the REC
    /// button and the count-in/metronome/quantise toggles.</summary>
    internal RecordingToolbar RecordingToolbar { get; }
    public PianoEditor PianoEditor { get; }
    public StringsEditor StringsEditor { get; }
    public TheoryPanel TheoryPanel { get; }
    public WindEditor WindEditor { get; }

    public EditorHost(
        ProjectService projectService,
        CompositionService compositionService,
        AudioService audio,
        IInstrumentLibrary instrumentLibrary,
        IInstrumentCapabilities instrumentCapabilities,
        PatternStore patternStore,
        TransportService transport,
        AudioEffectService audioEffectService,
        PatternGeneratorService generatorService,
        GenreService genreService,
        EditorServices editorServices,
        IMessageBus bus,
        RecordingService recordingService,
        MidiInputService midiInputService,
        DrumPieceService drumPieces,
        SongArrangementService arrangementService,
        VoiceTrackService voiceTrackService,
        IAudioCapture audioCapture,
        IKiwipulseHost kiwipulse,
        KiwipulseKitSync kiwipulseKitSync)
    {
        _generatorService = generatorService;
        AudioEffects = audioEffectService;
        // Built here rather than in EditorSet. SwitchEditor places it in the drawer's content slot
        // only for voice tracks.
        _voiceTakePanel = new VoiceTakePanel(voiceTrackService, audioCapture, compositionService, audio.Sequencer);
        _voiceTakePanel.Connect(bus);

        // EditorSet constructs every editor and panel; the public properties below only copy its
        // references so callers can reach each editor directly.
        _editors = new EditorSet(projectService, compositionService, audio, instrumentLibrary,
            instrumentCapabilities, patternStore, transport, audioEffectService, generatorService,
            editorServices, bus, recordingService, midiInputService, drumPieces, arrangementService,
            kiwipulse, kiwipulseKitSync);
        PianoEditor = _editors.PianoEditor;
        AudioClipEditor = _editors.AudioClipEditor;
        GuitarEditorV2 = _editors.GuitarEditorV2;
        DrumPatternPicker = _editors.DrumPatternPicker;
        StringsEditor = _editors.StringsEditor;
        WindEditor = _editors.WindEditor;
        GeneratedTrackEditor = _editors.GeneratedTrackEditor;
        TheoryPanel = _editors.TheoryPanel;
        RecordingToolbar = _editors.RecordingToolbar;
        // Points at the piano roll because it is the editor shown at startup; SwitchEditor moves
        // it to each newly active editor.
        RecordingToolbar.ActiveEditor = PianoEditor;
        _contourPanel = _editors.ContourPanel;

        // One EditorVisuals instance is shared by the guide-overlay controller and the
        // recommendation coordinator.
        _visuals = new EditorVisuals(PianoEditor, TheoryPanel);
        _automationController = new AutomationLaneController(compositionService, PianoEditor, bus);

        _rerollController = new RerollController(compositionService, editorServices.Genre, instrumentCapabilities);
        _guideOverlayController = new GuideOverlayController(PianoEditor, TheoryPanel, _visuals);
        // The coordinator receives this host itself, besides the services and the bus.
        _effectsCoordinator = new EffectsCoordinator(
            projectService, compositionService, editorServices.NoteEffects, instrumentLibrary, this, bus);
        _recommendation = new RecommendationCoordinator(
            PianoEditor, TheoryPanel, editorServices, compositionService, projectService, _visuals,
            instrumentLibrary, bus);
        // Bind and Unbind attach the effects, lock-on, recommendation, reroll and visuals wiring
        // to one melodic editor at a time; Active is read by the recording handlers below.
        _binder = new MelodicEditorBinder(
            _effectsCoordinator, _lockOnClickController, _recommendation, _rerollController, _visuals, TheoryPanel);
        ActiveEditor = PianoEditor;

        // The piano roll is focused once it joins the visual tree, since it is the first editor
        // shown.
        PianoEditor.AttachedToVisualTree += (_, _) => PianoEditor.Focus();
        _binder.Bind(PianoEditor);

        // Horizontal scrolling is disabled, so the theory panel is laid out to the column's width
        // and only scrolls vertically.
        ScrollViewer theoryScroll = new()
        {
            Content = TheoryPanel,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
        };
        _composeAssistContent = new DockPanel { Children = { theoryScroll } };
        _composeAssistPanel = new ToggleablePanel("Compose", _composeAssistContent, expandedWidth: 340);
        // The keyboard hint follows the column: collapsing it hides the hint on a melodic editor.
        // Non-melodic editors are ignored, and SwitchEditor reapplies the current state after each
        // switch.
        _composeAssistPanel.CollapsedChanged += collapsed =>
        {
            if (ActiveEditor is IMelodicEditor melodic)
            {
                melodic.KeyboardHintVisible = !collapsed;
            }
        };
        TheoryPanel.Collapsed = false;
        _theoryHost = _composeAssistPanel;
        // The strip starts bound to the piano roll; SwitchEditor reassigns ActiveEditor on every
        // switch.
        EffectStrip effectStrip = new(audioEffectService, compositionService, transport, bus)
        {
            ActiveEditor = ActiveEditor,
        };
        EffectStrip = effectStrip;

        _generatorPanel = new GeneratorPanel();
        // The lock-on controller observes the generator panel's view model, so AutoControls
        // reflects its state.
        _lockOnClickController.Attach(_generatorPanel.VM);
        _generatorPanel.SetContourPane(_contourPanel);
        _contourCoordinator = new ContourCoordinator(PianoEditor, _contourPanel, _generatorPanel);
        // The SFZ controller strip is appended to the effect strip's own panel, so both share a
        // row in the drawer.
        SfzCcStrip sfzCcStrip = new(instrumentCapabilities, audio.MidiOutput, compositionService, bus);
        effectStrip.StripPanel.Children.Add(sfzCcStrip.Separator);
        effectStrip.StripPanel.Children.Add(sfzCcStrip.GroupPanel);
        DockPanel soundDesignContent = new();
        soundDesignContent.Children.Add(effectStrip);
        // The drawer combines the effect strip with the automation lane panel; per-editor strip
        // and content are set separately below.
        _soundDesignDrawer = new SoundDesignDrawer(soundDesignContent, _automationController.Panel);

        _layout = new EditorWorkspaceLayout(_theoryHost, _soundDesignDrawer);
        Content = _layout.Root;

        // These three calls match what SwitchEditor does for a melodic track, so the startup state
        // equals switching to the piano roll.
        _layout.EditorContent.Content = PianoEditor;
        _soundDesignDrawer.SetEditorStrip(PianoEditor.SoundDesignStrip);
        _soundDesignDrawer.SetEditorContent(PianoEditor.SoundDesignContent);

        _lockOnClickController.OnEditorActivated(PianoEditor);

        _generatorPanel.SetEditorTools(PianoEditor.ComposeToolsPanel);
        // The compose panes are built for the piano roll and handed the generator panel they fill.
        _generatorPanel.SetComposePanes(_editors.BuildComposePanes(PianoEditor, _generatorPanel));
        TheoryPanel.SetComposeTools(_generatorPanel.Panel);
        _guideOverlayController.Wire(PianoEditor);

        // Track and section changes both rerun the full switch with the context's track type, even
        // when the type has not changed.
        bus.Subscribe<TrackChangedMessage>(msg => SwitchEditor(msg.Context.TrackType));
        bus.Subscribe<SectionChangedMessage>(msg => SwitchEditor(msg.Context.TrackType));

        // Count-in: live feedback against the editor whose grid is recording — grid
        // auto-scroll holds through the countdown.
        bus.Subscribe<RecordingModeChangedMessage>(msg =>
        {
            // The recording handlers act only when the binder holds a MelodicEditorBase. Any
            // non-default mode turns grid auto-scroll on, and every mode change resets
            // CountdownBeats to -1 before any countdown message arrives.
            if (_binder.Active is MelodicEditorBase editor)
            {
                editor.Grid.NoteGrid.AutoScrollEnabled = msg.Mode != default;
                editor.Grid.NoteGrid.CountdownBeats = -1;
                editor.Grid.NoteGrid.InvalidateVisual();
            }
        });
        bus.Subscribe<RecordingCountdownMessage>(msg =>
        {
            if (_binder.Active is MelodicEditorBase editor)
            {
                // Each countdown message stores the beats remaining and forces a redraw, so the
                // grid shows the count live.
                editor.Grid.NoteGrid.CountdownBeats = msg.BeatsRemaining;
                editor.Grid.NoteGrid.InvalidateVisual();
            }
        });

        // Seeds the flow-pad recommender with the track current at construction, then brings the
        // effects toggle in line with it.
        _recommendation.UpdateFlowPadRecommender(compositionService.CurrentTrack);
        _effectsCoordinator.SyncToggle();
        // On project load, summaries kept by the generator service are cleared.
        bus.Subscribe<ProjectLoadedMessage>(_ => _generatorService.ClearSummaries());
    }

    /// <summary>
    /// Returns true when a handler consumed the key. Reroll keys win over everything; the theory
    /// panel is asked last and only while visible. For example, with the drum picker active the
    /// theory host is hidden, so an unhandled key returns false without reaching the panel.
    /// </summary>
    public bool HandleKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        if (_rerollController.HandleKeyDown(e))
        {
            return true;
        }

        if (ActiveEditor is IKeyboardReceiver receiver && receiver.HandleKeyDown(e))
        {
            return true;
        }

        return _theoryHost.IsVisible && ((IKeyboardReceiver)TheoryPanel).HandleKeyDown(e);
    }

    /// <summary>
    /// Delegates to whichever editor the last switch made active.
    /// </summary>
    public void FocusActiveEditor() => ActiveEditor.FocusEditor();

    /// <summary>
    /// Subscribes six editors and the theory panel to the bus the caller passes.
    /// </summary>
    public void SubscribeAll(IMessageBus bus)
    {
        PianoEditor.Subscribe(bus);
        GuitarEditorV2.Subscribe(bus);
        DrumPatternPicker.Subscribe(bus);
        WindEditor.Subscribe(bus);
        StringsEditor.Subscribe(bus);
        GeneratedTrackEditor.Subscribe(bus);
        TheoryPanel.Subscribe(bus);
    }

    internal IEnumerable<(string Label, Func<bool> IsOn, Action<bool> Changed)> GetOverlayToggles()
        => _guideOverlayController.GetOverlayToggles();

    internal void WireGenreInvalidation(IMessageBus bus) => _recommendation.WireGenreInvalidation(bus);

    /// <summary>
    /// Shows the editor for trackType, then rebuilds the shared panels, drawer slots, lock-on,
    /// compose panes and binder around it.
    /// </summary>
    private void SwitchEditor(TrackType trackType)
    {
        switch (trackType)
        {
            case TrackType.Guitar:
                _layout.EditorContent.Content = GuitarEditorV2;
                ActiveEditor = GuitarEditorV2;
                break;
            case TrackType.Wind:
                _layout.EditorContent.Content = WindEditor;
                ActiveEditor = WindEditor;
                break;
            case TrackType.BowedStrings:
                _layout.EditorContent.Content = StringsEditor;
                ActiveEditor = StringsEditor;
                break;
            case TrackType.Drums:
                _layout.EditorContent.Content = DrumPatternPicker;
                ActiveEditor = DrumPatternPicker;
                break;
            case TrackType.AudioClip:
                _layout.EditorContent.Content = AudioClipEditor;
                ActiveEditor = AudioClipEditor;
                break;
            case TrackType.Generated:
                _layout.EditorContent.Content = GeneratedTrackEditor;
                ActiveEditor = GeneratedTrackEditor;
                break;
            case TrackType.Melodic:
            case TrackType.Voice:
                // Melodic and voice tracks share the piano roll; the slot's content is replaced
                // only when another editor is showing.
                if (_layout.EditorContent.Content != PianoEditor)
                {
                    _layout.EditorContent.Content = PianoEditor;
                }
                ActiveEditor = PianoEditor;
                break;
            default:
                // Any other type falls back to the piano roll, flagged in the log.
                Logger.Warn($"[editor] no editor is wired for track type {trackType}; "
                    + "falling back to the piano roll, which will show an empty grid unless it handles that type");
                if (_layout.EditorContent.Content != PianoEditor)
                {
                    _layout.EditorContent.Content = PianoEditor;
                }
                ActiveEditor = PianoEditor;
                break;
        }

        // The compose-assist column shows for any IMelodicEditor and hides for drums, guitar,
        // audio clips and generated tracks.
        _theoryHost.IsVisible = ActiveEditor is IMelodicEditor;
        // The compose panes write into the piano roll or the wind editor alone (see
        // EditorSet.BuildComposePanes), so the generator panel shows for those two only.
        _generatorPanel.Panel.IsVisible = ActiveEditor is Piano.PianoEditor or Wind.WindEditor;
        // The chrome flag is true only for the drum picker and the guitar editor.
        _layout.ApplyChrome(ActiveEditor is Drums.DrumPatternPicker or Guitar.GuitarEditorV2);
        EffectStrip.ActiveEditor = ActiveEditor;
        // The property pattern skips the assignment when the toolbar is null.
        if (RecordingToolbar is { } toolbar)
        {
            toolbar.ActiveEditor = ActiveEditor;
        }

        // Null for non-melodic editors. The drawer strip then comes from the guitar editor, and
        // the content from the drum picker; any other editor leaves the slot null.
        MelodicEditorBase? melodicEditor = ActiveEditor as MelodicEditorBase;
        _soundDesignDrawer.SetEditorStrip(melodicEditor?.SoundDesignStrip
            ?? (ActiveEditor as GuitarEditorV2)?.SoundDesignStrip);
        // A voice track brings its own SOUND DESIGN form in place of the editor's: only the
        // drawer's content slot swaps, the piano roll itself stays the editor.
        Avalonia.Controls.Control? editorContent = melodicEditor?.SoundDesignContent
            ?? (ActiveEditor as DrumPatternPicker)?.SoundDesignContent;
        // Refreshed before it is shown, so the form reflects the newly selected voice track.
        if (trackType == TrackType.Voice)
        {
            _voiceTakePanel.Refresh();
            editorContent = _voiceTakePanel;
        }

        _soundDesignDrawer.SetEditorContent(editorContent);

        // Passing null for a non-melodic editor lets the lock-on controller drop the previous
        // editor.
        _lockOnClickController.OnEditorActivated(melodicEditor);

        _generatorPanel.SetEditorTools(melodicEditor?.ComposeToolsPanel);
        // A null editor is passed to BuildComposePanes when the active editor is not melodic.
        _generatorPanel.SetComposePanes(_editors.BuildComposePanes(ActiveEditor as IMelodicEditor, _generatorPanel));
        if (ActiveEditor is IMelodicEditor melodic)
        {
            // The binder moves to the new melodic editor, and the keyboard hint is reapplied from
            // the column's collapsed state, since the collapse handler only fires on change.
            _binder.Bind(melodic);
            _recommendation.UpdateSuggestedDuration();
            melodic.KeyboardHintVisible = !_composeAssistPanel.IsCollapsed;
            _contourCoordinator.OnEditorActivated(melodic);
        }
        else
        {
            // Non-melodic editors leave the binder unbound and clear the contour coordinator's
            // editor, so the recording handlers above then skip their work.
            _binder.Unbind();
            _contourCoordinator.OnEditorActivated(null);
        }

        // Refreshes the flow-pad context and focus last, after the active editor and all panels
        // have been updated.
        _recommendation.UpdateFlowPadContext();
        ActiveEditor.FocusEditor();
    }
}
