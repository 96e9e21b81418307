/*
 * A drum-track editing panel that stacks a header row (kit selector, Kiwipulse button, pattern
 * dropdown, kit configuration button), a toolbar with the step editor in the middle, and a section
 * preview along the bottom. Track and section messages feed the current DrumPattern into
 * ApplyTrackData, which pushes it into the editor and preview and rebuilds the dropdown. Edits
 * from the editor, toolbar, kit dialog and pattern loads all go through ScheduleContentNotify,
 * which batches them into one composition notification. Subscribe must be called before track
 * changes, playhead ticks and editor-to-preview pattern syncing reach this panel. Clicks in the
 * preview set the tick from which playback starts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Tortarix.Audio;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Catalog.Patterns;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Projects;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.Drums.Kiwipulse;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.Drums;

internal sealed class DrumPatternPicker : DockPanel, IPatternEditor, IMelodyReceiver, IKeyboardReceiver
{
    private readonly IInstrumentCapabilities _capabilities;
    private readonly KiwiComboBox _combo;
    /// <summary>
    /// Holds only real patterns, in the order they were added; each dropdown item's Tag is an index
    /// into this list, while headers and the "—" item are not in it.
    /// </summary>
    private readonly List<DrumPatternDefinition>     _choices = [];
    private readonly CompositionService _compositionService;
    /// <summary>
    /// Created in Subscribe; stays null until then.
    /// </summary>
    private          PlayheadObserver?  _playheadObserver;
    private readonly InstrumentNavigatorButton _instrumentSelector;

    private readonly DrumMacroStrip  _macroStrip;
    private readonly IMidiOutput     _midiOutput;
    private readonly PatternStore    _patternStore;
    private readonly ProjectService  _projectService;
    private readonly DrumSectionPreview _sectionPreview;
    private readonly DrumEditorToolbar  _toolbar;
    private readonly TransportService _transport;
    /// <summary>
    /// Start tick for playback when the preview has no seek set; reset to 0 whenever track data is
    /// applied and moved by bar clicks or play-from requests.
    /// </summary>
    private          long         _playFromTick;
    /// <summary>
    /// Created on first use and reused, so there is only ever one pending notification.
    /// </summary>
    private          DispatcherTimer? _contentNotifyTimer;

    public DrumStepEditor Editor { get; }

    public DrumPatternPicker(
        CompositionService   compositionService,
        ProjectService       projectService,
        PatternStore         patternStore,
        TransportService     transport,
        IMidiOutput          midiOutput,
        IInstrumentLibrary   instrumentLibrary,
        IInstrumentLoader    instrumentLoader,
        IInstrumentCapabilities capabilities,
        DrumPieceService     drumPieces,
        IKiwipulseHost       kiwipulse,
        KiwipulseKitSync     kiwipulseKitSync
    ) {
        _compositionService = compositionService;
        _projectService     = projectService;
        _patternStore       = patternStore;
        _midiOutput         = midiOutput;
        _transport          = transport;
        _capabilities       = capabilities;

        // The track is passed as a lambda so the editor reads whichever track is current at call
        // time instead of the one current at construction.
        Editor        = new DrumStepEditor(transport, () => compositionService.CurrentTrack, drumPieces, kiwipulse);
        Editor.VM.PreviewVoice = PreviewDrumVoice;
        Editor.VM.PatternChanged = ScheduleContentNotify;

        _macroStrip  = new DrumMacroStrip(instrumentLoader, () => compositionService.CurrentTrack);

        // Instrument selector — loads the drum kit
        _instrumentSelector = new InstrumentNavigatorButton(
            instrumentLibrary, instrumentLoader, projectService,
            () => compositionService.CurrentTrack,
            TrackType.Drums, null, null)
        {
            Margin = new Avalonia.Thickness(0, 0, 0, 4)
        };

        _sectionPreview = new DrumSectionPreview();
        _sectionPreview.BarClicked = OnSectionPreviewBarClicked;
        _sectionPreview.PlayFromTick = OnSectionPreviewPlayFrom;
        _sectionPreview.StepEditRequested = OnSectionPreviewStepEdit;

        _combo = new KiwiComboBox {
            PlaceholderText     = "Load pattern…",
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth            = 240,
            Margin              = new Avalonia.Thickness(0, 0, 0, 4)
        };
        // Populate detaches and reattaches this handler around its rebuild of the item list.
        _combo.SelectionChanged += OnSelectionChanged;

        // --- Row: pattern dropdown + kit config button ---

        var configBtn = new Avalonia.Controls.Button {
            Content            = "⚙",
            [ToolTip.TipProperty] = "Configure drum kit voices",
            Focusable          = false,
            Padding            = new Avalonia.Thickness(6, 4),
            FontSize           = 15,
            Background         = Brush.Parse(KiwiPalette.Surface),
            Foreground         = Brush.Parse(KiwiPalette.Text),
            CornerRadius       = new CornerRadius(8),
            Margin             = new Avalonia.Thickness(0, 0, 0, 4)
        };
        configBtn.Click += OnConfigureKit;

        var kiwipulseBtn = new KiwipulseButton(kiwipulse, compositionService, instrumentLoader, projectService, kiwipulseKitSync);

        var topRow = new StackPanel {
            Orientation        = Avalonia.Layout.Orientation.Horizontal,
            Spacing            = 8,
            VerticalAlignment  = Avalonia.Layout.VerticalAlignment.Center
        };
        topRow.Children.Add(_instrumentSelector);
        topRow.Children.Add(kiwipulseBtn);
        topRow.Children.Add(_combo);
        topRow.Children.Add(configBtn);

        var headerShell = new KiwiCardShell {
            Padding  = new Avalonia.Thickness(12, 8),
            Margin   = new Avalonia.Thickness(0, 0, 0, 8),
            Child    = topRow
        };

        _toolbar = new DrumEditorToolbar();
        _toolbar.Attach(Editor.VM, () => compositionService.CurrentTrack);
        _toolbar.Edited = ScheduleContentNotify;

        var centerInner = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_toolbar, Dock.Top);
        _toolbar.Margin = new Avalonia.Thickness(0, 0, 0, 6);
        centerInner.Children.Add(_toolbar);
        centerInner.Children.Add(Editor);

        var centerShell = new KiwiCardShell {
            Padding = new Avalonia.Thickness(12, 8),
            Child   = centerInner
        };

        var sectionShell = new KiwiCardShell {
            Padding  = new Avalonia.Thickness(12, 8),
            Margin   = new Avalonia.Thickness(0, 8, 0, 0),
            Child    = _sectionPreview
        };

        // In a DockPanel the last child fills what is left, so centerShell is added after the
        // docked header and section shells to take the space between them.
        DockPanel.SetDock(headerShell, Dock.Top);
        DockPanel.SetDock(sectionShell, Dock.Bottom);

        Children.Add(headerShell);
        Children.Add(sectionShell);
        Children.Add(centerShell);
    }

    public Avalonia.Controls.Control? SoundDesignContent
    {
        // The strip is refreshed on every read of this property, not only on track changes.
        get { _macroStrip.Refresh(); return _macroStrip; }
    }

    /// <summary>
    /// Returning false leaves every key event for other handlers.
    /// </summary>
    public bool HandleKeyDown(KeyEventArgs e) => false;

    // --- IMelodyReceiver (no-ops — drums are pattern-based) ---

    int IMelodyReceiver.CurrentOctave => 4;
    void IMelodyReceiver.InsertNote(PitchClass pc, long duration, int octave, float velocity, bool playAudio) { }
    void IMelodyReceiver.InsertChord(Tortarix.Theory.Harmonies.Chord chord, long duration, float velocity, bool playAudio, OctaveNudge nudge) { }
    void IMelodyReceiver.InsertArpeggio(Tortarix.Theory.Harmonies.Chord chord, ArpeggioPatternDefinition pattern, long noteDuration, float velocity, OctaveNudge nudge) { }
    void IMelodyReceiver.Undo() { }
    void IMelodyReceiver.PreviewInContext(Tortarix.Theory.Harmonies.Chord chord, long duration, ArpeggioPatternDefinition? arpeggioPattern, bool rootOnly) { }
    void IMelodyReceiver.SkipDuration(long duration) { }

    // --- IPatternEditor ---

    long IPatternEditor.GetFromTick()
    {
        // A negative SeekTick means no seek is set; with SeekTick -1 and _playFromTick 1920 this
        // returns 1920.
        var seek = _sectionPreview.VM.SeekTick;
        return seek >= 0 ? seek : _playFromTick;
    }

    /// <summary>
    /// Returns 0 when no pattern is loaded.
    /// </summary>
    long IPatternEditor.GetStopAtTick() => Editor.VM.Pattern?.LengthTicks ?? 0L;

    void IPatternEditor.FocusEditor() => Editor.Focus();

    public void Populate(IReadOnlyList<DrumPatternDefinition> allPatterns, string? genreName)
    {
        // Detached so that clearing the items and resetting SelectedIndex do not run
        // OnSelectionChanged and load a pattern.
        _combo.SelectionChanged -= OnSelectionChanged;

        _combo.Items.Clear();
        _choices.Clear();
        _combo.SelectedIndex = -1;

        // The "—" entry carries Tag -1, which OnSelectionChanged treats as clearing the selection
        // rather than loading anything.
        _combo.Items.Add(new ComboBoxItem { Content = "—", Tag = -1 });

        var (recommended, rest) = GroupByGenre(allPatterns, genreName);

        if (recommended.Count > 0)
        {
            AddGroupHeader("Recommended");
            foreach (var p in recommended)
                AddChoice(p);
        }

        if (rest.Count > 0)
        {
            AddGroupHeader("All Patterns");
            foreach (var p in rest)
                AddChoice(p);
        }

        _combo.SelectionChanged += OnSelectionChanged;
    }
    
    /// <summary>
    /// Groups patterns into recommended (matching genre) and the rest, each sorted by name
    /// Returns lists in display order.
    /// </summary>
    internal static (List<DrumPatternDefinition> Recommended, List<DrumPatternDefinition> Others)
        GroupByGenre(IReadOnlyList<DrumPatternDefinition> allPatterns, string? genreName)
    {
        // With no genre there is nothing to recommend, so every pattern goes into the second list,
        // sorted by name.
        if (string.IsNullOrEmpty(genreName))
            return ([], allPatterns.OrderBy(p => p.Name).ToList());

        // A pattern is recommended when any of its genre tags matches genreName ignoring case.
        var recommended = allPatterns.Where(p => p.Genres.Any(g => g.Equals(genreName, StringComparison.OrdinalIgnoreCase))).OrderBy(p => p.Name).ToList();
        // Everything not chosen as recommended falls into the rest, so each pattern shows up under
        // one heading or the other.
        var rest        = allPatterns.Where(p => !recommended.Contains(p)).OrderBy(p => p.Name).ToList();
        return (recommended, rest);
    }

    private void AddChoice(DrumPatternDefinition pattern)
    {
        // The index is read before Add, so it equals the pattern's position in _choices; the first
        // pattern gets Tag 0.
        int index = _choices.Count;
        _choices.Add(pattern);
        _combo.Items.Add(new ComboBoxItem
        {
            Content = "    " + pattern.Name,
            Tag     = index
        });
    }

    private void AddGroupHeader(string title)
    {
        // Headers are disabled and have no Tag, so they cannot be chosen and the int Tag check in
        // OnSelectionChanged rejects them.
        _combo.Items.Add(new ComboBoxItem
        {
            Content     = title,
            IsEnabled   = false,
            FontWeight  = FontWeight.Bold,
            Opacity     = 0.6
        });
    }

    public void Subscribe(IMessageBus bus)
    {
        bus.Subscribe<TrackChangedMessage>(msg =>
        {
            // Changes to non-drum tracks are ignored here; section changes below are not filtered,
            // but ApplyTrackData ignores anything that is not a DrumPattern.
            if (msg.Context.TrackType != TrackType.Drums) return;
            ApplyTrackData(msg.Context.Pattern);
            _instrumentSelector.SyncToTrack(msg.Track);
            _macroStrip.Refresh();
        });

        bus.Subscribe<SectionChangedMessage>(msg =>
        {
            ApplyTrackData(msg.Context.Pattern);
            _macroStrip.Refresh();
        });

        _playheadObserver = new PlayheadObserver(_compositionService,
            tick =>
            {
                // Both views receive every tick, including negative ones, so they can clear their
                // playhead display when playback stops.
                Editor.VM.PlayheadTick = tick;
                _sectionPreview.VM.PlayheadTick = tick;
                if (tick < 0) return;
                var pattern = Editor.VM.Pattern;
                if (pattern is null || pattern.GridTicks <= 0) return;
                // The tick is wrapped into the pattern and divided by GridTicks; with LengthTicks
                // 7680, GridTicks 1920 and tick 11600, 11600 % 7680 = 3920 and 3920 / 1920 gives
                // bar 2.
                int barIndex = (int)((tick % pattern.LengthTicks) / pattern.GridTicks);
                // Clamped so the highlighted bar stays within 0 to TotalBars - 1.
                _sectionPreview.VM.ActiveBarIndex = Math.Clamp(barIndex, 0, Editor.VM.TotalBars - 1);
            }, 16);

        Editor.VM.PropertyChanged += (_, e) =>
        {
            // On a tab switch the preview follows the editor's layer; while stopped it highlights
            // the fill bar (ResolvedFillBar counts from 1, hence the -1) on the Fill tab and bar 0
            // otherwise.
            if (e.PropertyName == nameof(DrumStepEditorViewModel.ActiveTab))
            {
                _sectionPreview.VM.ActiveLayer = Editor.VM.ActiveLayer;
                if (Editor.VM.PlayheadTick < 0)
                    _sectionPreview.VM.ActiveBarIndex = Editor.VM.ActiveTab == DrumStepEditorViewModel.Tab.Fill
                        ? Editor.VM.ResolvedFillBar - 1 : 0;
            }

            if (e.PropertyName == nameof(DrumStepEditorViewModel.Pattern))
            {
                // The pattern is only reassigned when the editor holds a different instance, but
                // the preview is redrawn either way.
                if (!ReferenceEquals(_sectionPreview.VM.Pattern, Editor.VM.Pattern))
                    _sectionPreview.VM.Pattern = Editor.VM.Pattern;
                _sectionPreview.InvalidateVisual();
            }
        };
    }

    /// <summary>
    /// Debounces NotifyTrackContentChanged so rapid edits don't trigger repeated
    /// section regeneration. Fires 250ms after the last change.
    /// </summary>
    private void ScheduleContentNotify()
    {
        // Each call restarts the 250 ms countdown, so edits at 0, 100 and 200 ms produce a single
        // notification at about 450 ms.
        if (_contentNotifyTimer is null)
        {
            _contentNotifyTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _contentNotifyTimer.Tick += (_, _) =>
            {
                // Stopping first makes the timer fire once per burst of edits instead of repeating
                // every interval.
                _contentNotifyTimer.Stop();
                var track = _compositionService.CurrentTrack;
                // Read-only tracks never send a content-changed notification.
                if (track is not null && !track.IsReadOnly)
                    _compositionService.NotifyTrackContentChanged(track);
            };
        }
        _contentNotifyTimer.Stop();
        _contentNotifyTimer.Start();
    }

    private void ApplyTrackData(ITrackPattern? data)
    {
        if (data is not DrumPattern pattern) return;

        // The bar count is LengthTicks divided by GridTicks and is at least 1; 7680 / 1920 gives
        // 4, and a zero GridTicks falls back to 1.
        Editor.VM.TotalBars = pattern.GridTicks > 0
            ? Math.Max(1, (int)(pattern.LengthTicks / pattern.GridTicks))
            : 1;
        Editor.VM.Pattern = pattern;

        _sectionPreview.VM.Pattern = pattern;
        _sectionPreview.VM.TotalBars = Editor.VM.TotalBars;
        _sectionPreview.VM.ActiveBarIndex = 0;
        _sectionPreview.VM.ActiveLayer = Editor.VM.ActiveLayer;
        _playFromTick = 0;

        // Reinstalled on each apply; it resolves the current section and track for editing and
        // yields null when the result is not a DrumPattern, which callers treat as a reason to
        // abort.
        Editor.VM.RequestEdit = async () =>
            await _compositionService.ResolveForEditing(
                _compositionService.CurrentSection,
                _compositionService.CurrentTrack) as DrumPattern;
        // The dropdown is rebuilt from the store on every track or section change, using the
        // project's current genre for the Recommended group.
        Populate(_patternStore.LoadDrumPatterns(), _projectService.Project.Genre?.Name);

        Editor.InvalidateMeasure();
        Editor.InvalidateVisual();
    }

    private async void OnConfigureKit(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var track   = _compositionService.CurrentTrack;
        var section = _compositionService.CurrentSection;
        // The placement may be null, in which case the dialog starts from the default kit's
        // voices.
        var currentPlacement = _compositionService.FindPlacement(section, track);
        var currentPattern   = currentPlacement?.Pattern as DrumPattern;

        var dialog = new DrumKitConfigDialog(
            currentPattern?.Voices ?? DrumPattern.DefaultKit("Drum Pattern").Voices,
            _midiOutput, track, _capabilities);

        // The dialog needs a Window owner; if this panel is not inside a window the handler
        // returns without showing anything.
        if (TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window dialogOwner) return;

        var voices = await dialog.ShowDialog<List<DrumVoice>?>(dialogOwner);
        // A cancelled dialog (null) or an empty voice list leaves the track untouched.
        if (voices is null || voices.Count == 0) return;

        // The track's voice list is replaced wholesale, creating a config if the track has none.
        var config = track.GetConfig<DrumTrackConfig>() ?? new DrumTrackConfig();
        config.Voices.Clear();
        config.Voices.AddRange(voices);
        track.SetConfig(config);

        var voiceArray = voices.ToArray();
        // Every drum placement on the track is rebuilt with the new voices, not only the one being
        // edited.
        foreach (var placement in track.Placements)
        {
            if (placement.Pattern is DrumPattern drumPattern)
                placement.Pattern = drumPattern.RebuildWithVoices(voiceArray);
        }

        // Reapplies whatever pattern the current placement now holds so the editor and preview
        // show the new voices.
        ApplyTrackData(currentPlacement?.Pattern);

        ScheduleContentNotify();
    }

    private void OnSectionPreviewBarClicked(DrumPreviewBarClick click)
    {
        var pattern = Editor.VM.Pattern;
        if (pattern is null) return;

        Editor.VM.SwitchToLayer(click.Layer);
        _sectionPreview.VM.ActiveLayer = Editor.VM.ActiveLayer;
        _sectionPreview.VM.ActiveBarIndex = click.BarIndex;
        // Bar clicks map to a start tick of BarIndex × GridTicks, so bar 2 with GridTicks 1920
        // starts at 3840; it is also stored as SeekTick so GetFromTick returns it.
        _playFromTick = click.BarIndex * pattern.GridTicks;
        _sectionPreview.VM.SeekTick = _playFromTick;
        Editor.InvalidateVisual();
    }

    private async void OnSectionPreviewStepEdit(DrumPreviewEdit edit)
    {
        var vm = Editor.VM;
        if (vm.Pattern is null) return;

        if (edit.Remove)
        {
            // Removing an empty cell does nothing; otherwise an editable pattern is resolved and
            // swapped in first, and a null result cancels the removal.
            if (!vm.IsCellOn(edit.Voice, edit.Step)) return;
            if (vm.RequestEdit is not null)
            {
                var resolved = await vm.RequestEdit();
                if (resolved is null) return;
                vm.Pattern = resolved;
            }
            vm.RemoveCell(edit.Voice, edit.Step);
        }
        else if (vm.RequestEdit is not null)
        {
            // When RequestEdit is set the toggle goes through ToggleCellWithCow, and a false
            // result stops here without preview or redraw.
            var toggled = await vm.ToggleCellWithCow(edit.Voice, edit.Step);
            if (!toggled) return;
        }
        else
            vm.ToggleCell(edit.Voice, edit.Step);

        // Sound is only previewed when the cell ends up on, at the velocity stored for that cell.
        if (vm.IsCellOn(edit.Voice, edit.Step))
            vm.PreviewVoice?.Invoke(edit.Voice, vm.Pattern.Velocities[edit.Voice, edit.Step]);

        _sectionPreview.InvalidateVisual();
        Editor.InvalidateVisual();
    }

    private void OnSectionPreviewPlayFrom(long tick)
    {
        _playFromTick = tick;
        var stopTick = Editor.VM.Pattern?.LengthTicks ?? 0L;
        // Solo playback of the current track is toggled from the chosen tick to the end of the
        // pattern, or to 0 if no pattern is loaded.
        _transport.ToggleTrackSolo(_compositionService.CurrentTrack, _playFromTick, stopTick);
    }

    // --- Events ---

    private async void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only items with an int Tag go further; group headers have no Tag.
        if (_combo.SelectedItem is not ComboBoxItem { Tag: int idx }) return;
        // Choosing "—" clears the selection, which fires this handler again with nothing selected
        // and returns at the check above.
        if (idx < 0) { _combo.SelectedIndex = -1; return; }
        if (idx >= _choices.Count) return;

        // The pattern to overwrite comes from ResolveForEditing; if that does not yield a
        // DrumPattern nothing changes.
        if (await _compositionService.ResolveForEditing(
                _compositionService.CurrentSection,
                _compositionService.CurrentTrack) is not DrumPattern target) return;

        // Steps are cleared first, so the target holds no old hits when the chosen definition is
        // applied.
        target.ClearSteps();
        GenreProjectSetup.ApplyDrumPattern(_choices[idx], target);

        Editor.VM.Pattern = target;
        // PatternChanged is ScheduleContentNotify, so loading a pattern produces the same
        // debounced notification as a manual edit.
        Editor.VM.PatternChanged?.Invoke();
        Editor.InvalidateMeasure();
        Editor.InvalidateVisual();

        _sectionPreview.VM.Pattern = target;
        _sectionPreview.InvalidateVisual();
    }

    private void PreviewDrumVoice(int voiceIndex, float velocity)
    {
        var pattern = Editor.VM.Pattern;
        // Indexes outside the pattern's voice array are ignored.
        if (pattern is null || voiceIndex < 0 || voiceIndex >= pattern.Voices.Length) return;

        var track = _compositionService.CurrentTrack;
        string instrumentId = track.InstrumentId;
        // A track with no instrument assigned makes no sound.
        if (string.IsNullOrEmpty(instrumentId)) return;

        int midiNote = pattern.Voices[voiceIndex].MidiNote;
        // The voice's MIDI note is sent on the track's native id with the Sustain articulation and
        // 480 as the length argument.
        _midiOutput.NoteOn(track.NativeTrackId, instrumentId, midiNote, velocity, Articulation.Sustain, 480L);
    }
}
