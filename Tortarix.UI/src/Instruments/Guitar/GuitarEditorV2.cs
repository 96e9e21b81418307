using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Audio;
using Tortarix.Audio.Effects;
using Tortarix.Catalog.Patterns;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Projects;
using Tortarix.Projects.Recommendations;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Guitar;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.Guitar;

/// <summary>
/// The guitar editor: the section's bar timeline (harmony, chords, strums) over the
/// <see cref="GuitarEditorViewModel"/>, with the chord picker, the strum picker and the strum-step
/// editor opened as popovers from the timeline's lanes or the keyboard.
/// </summary>
internal sealed class GuitarEditorV2 : Panel, IPatternEditor, IKeyboardReceiver
{
    /// <summary>
    /// Matches the step editor's sixteen cells.
    /// </summary>
    private const int StepsPerBar = 16;
    /// <summary>
    /// The length of each chord-preview note, in sequencer ticks.
    /// </summary>
    private const long PreviewTicks = 960;

    private readonly GuitarEditorViewModel _vm;
    private readonly CompositionService _composition;
    private readonly HarmonicChordStripService _chordStrip;
    private readonly TransportService _transport;
    private readonly IMidiOutput _midiOutput;
    private readonly IInstrumentCapabilities _capabilities;
    private readonly GuitarSectionTimeline _timeline = new();
    private readonly Canvas _overlayLayer = new();
    private readonly InstrumentNavigatorButton _instrumentPicker;
    private readonly Button _grooveTab, _fillTab, _fillToggle;
    private readonly TextBlock _fillBarLabel;
    private readonly StackPanel _fillBarRow;
    private readonly KiwiIconToggle _fretNoise, _wah;
    private readonly Dictionary<WahTriggerTechniques, KiwiIconToggle> _wahTriggers = [];
    private readonly TextBlock _octaveLabel;
    private readonly KiwiComboBox _voicing;
    private PlayheadObserver? _playheadObserver;

    private ChordPickerOverlay? _chordPicker;
    private StrumPickerOverlay? _strumPicker;
    private StrumStepEditorOverlay? _stepEditor;
    /// <summary>
    /// The chord entry cursor. EnterChord snaps it down to the snap length and advances it by one
    /// slot per pick.
    /// </summary>
    private long _chordTick;

    public GuitarEditorV2(
        ProjectService projectService,
        CompositionService compositionService,
        PatternStore patternStore,
        AudioEffectService audioEffectService,
        TransportService transport,
        IMidiOutput midiOutput,
        IInstrumentCapabilities capabilities,
        HarmonicChordStripService chordStrip,
        IInstrumentLibrary instrumentLibrary,
        IInstrumentLoader instrumentLoader)
    {
        _vm = new GuitarEditorViewModel(projectService, compositionService, patternStore, audioEffectService);
        _composition = compositionService;
        _chordStrip = chordStrip;
        _transport = transport;
        _midiOutput = midiOutput;
        _capabilities = capabilities;
        Focusable = true;

        _timeline.ChordEditRequested += (tick, point) => OpenChordPicker(tick, point);
        _timeline.ChordRemoveRequested += RemoveChordAt;
        _timeline.StrumPickerRequested += bar => OpenStrumPicker(bar, StrumAnchor(bar));
        _timeline.StrumResetRequested += bar => { _vm.ResetBar(bar); ContentChanged(); };
        _timeline.StrumStepsRequested += bar => OpenStepEditor(bar, StrumAnchor(bar));
        // GetFromTick returns this cursor as the start of playback.
        _timeline.SeekRequested += tick => _timeline.VM.PlaybackCursorTick = tick;

        _instrumentPicker = new InstrumentNavigatorButton(instrumentLibrary, instrumentLoader, projectService,
            () => _vm.CurrentTrack, TrackType.Guitar, capabilities) { Margin = new Thickness(0, 0, 12, 0) };
        _grooveTab = HeaderButton("Groove", () => SwitchTab(GuitarEditorViewModel.Tab.Groove));
        _fillTab = HeaderButton("Fill", () => SwitchTab(GuitarEditorViewModel.Tab.Fill));
        _fillToggle = HeaderButton("+ Fill", ToggleFill);
        _fillBarLabel = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        _fillBarRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        _fillBarRow.Children.Add(HeaderButton("◀", () => { _vm.DecrementFillBar(); ContentChanged(); }));
        _fillBarRow.Children.Add(_fillBarLabel);
        _fillBarRow.Children.Add(HeaderButton("▶", () => { _vm.IncrementFillBar(); ContentChanged(); }));

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(_instrumentPicker);
        header.Children.Add(_grooveTab);
        header.Children.Add(_fillTab);
        header.Children.Add(_fillToggle);
        header.Children.Add(_fillBarRow);

        var hint = new TextBlock
        {
            Text = "Click a chord cell or press a numpad digit to enter chords · click a strum cell to pick a strum · double-click to edit its steps · C chords · S strum · R seek",
            FontSize = 11,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            TextWrapping = TextWrapping.Wrap,
        };

        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new KiwiCardShell { Padding = new Thickness(12, 8), Child = header });
        body.Children.Add(new KiwiCardShell { Padding = new Thickness(12, 8), Child = _timeline });
        body.Children.Add(hint);
        Children.Add(body);
        Children.Add(_overlayLayer);

        // Sound design: fret noise, wah (and what triggers it), octave offset, voicing.
        _fretNoise = new KiwiIconToggle { Icon = "FRET" };
        ToolTip.SetTip(_fretNoise, "Fret noise — slides and taps between chord changes");
        // SuppressEvents is set while the view model's state is copied in, so syncing never writes
        // back.
        _fretNoise.Toggled += on => { if (!_fretNoise.SuppressEvents) _vm.SetFretNoiseEnabled(on); };
        _wah = new KiwiIconToggle { Icon = "WAH" };
        ToolTip.SetTip(_wah, "Wah effect on this track");
        _wah.Toggled += on => { if (!_wah.SuppressEvents) _vm.SetWahEnabled(on); };
        _octaveLabel = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        _voicing = new KiwiComboBox { ItemsSource = Enum.GetValues<VoicingStyle>(), MinWidth = 110 };
        _voicing.SelectionChanged += (_, _) =>
        {
            // The check against the current style stops SyncSoundDesign setting SelectedItem from
            // counting as an edit.
            if (_voicing.SelectedItem is VoicingStyle style && style != _vm.VoicingStyle)
            {
                _vm.SetVoicingStyle(style);
                ContentChanged();
            }
        };

        SoundDesignStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        SoundDesignStrip.Children.Add(_fretNoise);
        SoundDesignStrip.Children.Add(_wah);
        foreach (var bit in new[] { WahTriggerTechniques.Open, WahTriggerTechniques.Muted, WahTriggerTechniques.Held, WahTriggerTechniques.Slap })
        {
            var toggle = new KiwiIconToggle { Icon = bit.ToString() };
            ToolTip.SetTip(toggle, $"Sweep the wah on {bit.ToString().ToLowerInvariant()} strums");
            // Toggled flips the bit rather than setting it from the new state, which assumes the
            // toggle already mirrors the view model.
            toggle.Toggled += _ => { if (!toggle.SuppressEvents) _vm.ToggleWahTrigger(bit); };
            _wahTriggers[bit] = toggle;
            SoundDesignStrip.Children.Add(toggle);
        }
        SoundDesignStrip.Children.Add(HeaderButton("−", () => { _vm.SetOctaveOffset(_vm.OctaveOffset - 1); SyncSoundDesign(); ContentChanged(); }));
        SoundDesignStrip.Children.Add(_octaveLabel);
        SoundDesignStrip.Children.Add(HeaderButton("+", () => { _vm.SetOctaveOffset(_vm.OctaveOffset + 1); SyncSoundDesign(); ContentChanged(); }));
        SoundDesignStrip.Children.Add(_voicing);

        SyncHeader();
        SyncSoundDesign();
    }

    /// <summary>The guitar controls shown in the sound-design drawer while this editor is active.</summary>
    public StackPanel SoundDesignStrip { get; }

    internal GuitarEditorViewModel ViewModel => _vm;

    internal GuitarSectionTimeline Timeline => _timeline;

    public void Subscribe(IMessageBus bus)
    {
        bus.Subscribe<TrackChangedMessage>(msg => OnContextChanged(msg.Track, msg.Section, msg.Context));
        bus.Subscribe<SectionChangedMessage>(msg => OnContextChanged(msg.Track, msg.Section, msg.Context));
        bus.Subscribe<InstrumentAssignedMessage>(msg =>
        {
            // Only an assignment to the track being edited refreshes the header.
            if (msg.Track is not null && msg.Track == _vm.CurrentTrack) { _vm.RefreshInstrumentName(); SyncHeader(); }
        });
        // The observer feeds the playback position to the timeline's playhead.
        _playheadObserver = new PlayheadObserver(_composition, tick => _timeline.VM.PlayheadTick = tick, 16);
    }

    private async void OnContextChanged(Track? track, SectionRegion? section, EditorContext context)
    {
        // Contexts for other track types, or without a track or section, leave the editor as it
        // was.
        if (track is null || section is null || context.TrackType != TrackType.Guitar) return;
        // Open popovers belong to the previous pattern and are closed first.
        CloseOverlay();
        // A section the guitar has no pattern in yet gets one, so the editor always has a
        // pattern to write to.
        var pattern = context.Pattern ?? await _composition.ResolveForEditing(section, track);
        _vm.Apply(track, section, context with { Pattern = pattern });
        // Later edits go to the instance the composition hands out for in-place editing.
        await _vm.ResolveForEditing();
        // A new context starts with the entry cursor and playback cursor at the section start and
        // no selection.
        _chordTick = 0;
        _timeline.VM.SelectedTick = -1;
        _timeline.VM.PlaybackCursorTick = 0;
        _timeline.VM.Harmony = _chordStrip.SectionProgression;
        _timeline.VM.CurrentKey = _composition.Key;
        SyncTimeline();
        SyncHeader();
        SyncSoundDesign();
    }

    // ── Keys ────────────────────────────────────────────────────────────

    /// <summary>
    /// An open popover takes the keys first. Otherwise the lane shortcuts apply — chosen here, as
    /// the lanes document none: C opens the chord picker and S the strum picker at the selected
    /// bar, R moves the playback cursor (the ruler's job) to the selection; a numpad digit opens
    /// the chord picker and enters that cell's chord.
    /// </summary>
    public bool HandleKeyDown(KeyEventArgs e)
    {
        // Only one popover exists at a time, since every Open* calls CloseOverlay first. That
        // popover's answer decides whether the key was handled.
        if (_chordPicker is not null) return _chordPicker.HandleKey(e.Key, e.KeyModifiers);
        if (_strumPicker is not null) return _strumPicker.HandleKey(e.Key);
        if (_stepEditor is not null) return _stepEditor.HandleKey(e.Key);
        // Keys with any modifier pass through untouched.
        if (_vm.ActivePattern is null || e.KeyModifiers != KeyModifiers.None) return false;

        // A selection of -1 means none and is treated as the section start.
        var tick = Math.Max(0, _timeline.VM.SelectedTick);
        var bar = (int)(tick / SequencerClock.TicksPerBar);
        switch (e.Key)
        {
            case Key.C:
                OpenChordPicker(tick, ChordAnchor(tick));
                return true;
            case Key.S:
                OpenStrumPicker(bar, StrumAnchor(bar));
                return true;
            case Key.R:
                _timeline.VM.PlaybackCursorTick = tick;
                return true;
            case >= Key.NumPad1 and <= Key.NumPad9:
                OpenChordPicker(tick, ChordAnchor(tick));
                // The picker opens and then receives the same digit, so a single key press enters
                // that cell's chord.
                return _chordPicker?.HandleKey(e.Key, e.KeyModifiers) ?? false;
        }
        return false;
    }

    // ── IPatternEditor ──────────────────────────────────────────────────

    public void FocusEditor() => _timeline.Focus();

    public long GetFromTick() => _timeline.VM.PlaybackCursorTick;

    public long GetStopAtTick() => 0L;

    // ── Chords ──────────────────────────────────────────────────────────

    private void OpenChordPicker(long tick, Point anchor)
    {
        // With no context nothing opens, and an already open popover stays.
        if (_vm.GetOverlayContext(tick) is not { } context) return;
        CloseOverlay();
        _chordTick = tick;
        _timeline.VM.SelectedTick = tick;
        var picker = new ChordPickerOverlay();
        picker.Build(context.Engine, InstrumentTraits.Guitar, context.Context, context.LastChord);
        picker.ChordSelected += chord => EnterChord(chord, picker.SingleNoteMode, picker.SnapTicks);
        picker.PreviewRequested += PreviewChord;
        picker.CloseRequested += CloseOverlay;
        _chordPicker = picker;
        ShowOverlay(picker, anchor);
    }

    /// <summary>
    /// Writes the chord over one snap length at the entry cursor (snapped down to the length), then
    /// moves the cursor on, so successive picks fill the section chord by chord.
    /// </summary>
    private void EnterChord(Chord chord, bool singleNote, long length)
    {
        if (_vm.ActivePattern is not { } pattern) return;
        // The length must be positive. With a length of 960 and a cursor at 1500, the slot is 960
        // to 1920.
        var start = _chordTick / length * length;
        var end = start + length;
        // Copied to a list because chords are removed and added while looping.
        foreach (var e in pattern.Chords.Events.ToList())
        {
            // The overlap is half-open, so a chord that ends exactly where the slot starts, or
            // starts where it ends, is kept.
            if (e.EndTick <= start || e.StartTick >= end) continue;
            pattern.Chords.RemoveChord(e);
            // A chord sounding into the new one is cut where the new one starts.
            if (e.StartTick < start)
                pattern.Chords.AddChord(e with { DurationTicks = start - e.StartTick });
        }
        pattern.Chords.AddChord(new ChordEvent(chord, start, length, singleNote));
        PreviewChord(chord);

        // The cursor moves to the next slot but never past the last whole slot. A 15360-tick
        // section with 960-tick slots stops at 14400, where further picks overwrite the last slot.
        // The Max keeps it at 0 when the section is shorter than one slot.
        _chordTick = Math.Min(end, Math.Max(0, _vm.SectionLengthTicks - length));
        _timeline.VM.SelectedTick = _chordTick;
        // The open picker is refreshed for the chord context at the new cursor.
        if (_vm.GetOverlayContext(_chordTick) is { } next)
            _chordPicker?.Rebuild(next.Context, next.LastChord);
        ContentChanged();
    }

    private void RemoveChordAt(long tick)
    {
        if (_vm.ActivePattern is not { } pattern) return;
        // Removes every chord sounding at the tick. End ticks are exclusive.
        foreach (var e in pattern.Chords.Events.Where(e => tick >= e.StartTick && tick < e.EndTick).ToList())
            pattern.Chords.RemoveChord(e);
        ContentChanged();
    }

    private void PreviewChord(Chord chord)
    {
        if (_vm.CurrentTrack is not { InstrumentId: { Length: > 0 } instrumentId } track) return;
        // Voiced from octave 3 shifted by the track's octave offset, at velocity 0.7, for
        // PreviewTicks.
        foreach (var note in chord.Voicing(3 + _vm.OctaveOffset))
            _midiOutput.NoteOn(track.NativeTrackId, instrumentId, note.MidiNote, 0.7f, default, PreviewTicks);
    }

    // ── Strums ──────────────────────────────────────────────────────────

    private void OpenStrumPicker(int bar, Point anchor)
    {
        if (_vm.ActivePattern is null) return;
        CloseOverlay();
        _vm.SelectedEditBar = bar;
        var patterns = _vm.GetStrumPatterns();
        var activeName = _vm.EffectiveStrumPattern.Name;
        // The active pattern is matched by name, not id.
        var picker = new StrumPickerOverlay(patterns, patterns.FirstOrDefault(p => p.Name == activeName)?.Id ?? "");
        picker.PatternSelected += pattern => { _vm.ApplyStrumPattern(pattern); CloseOverlay(); ContentChanged(); };
        picker.NoneSelected += () => { _vm.ClearStrumming(); CloseOverlay(); ContentChanged(); };
        picker.CloseRequested += CloseOverlay;
        _strumPicker = picker;
        ShowOverlay(picker, anchor);
        picker.FocusSearch();
    }

    private void OpenStepEditor(int bar, Point anchor)
    {
        if (_vm.ActivePattern is null) return;
        CloseOverlay();
        var editor = new StrumStepEditorOverlay(ToSixteenSteps(_vm.GetBarSteps(bar)), SupportedTechniques());
        editor.StepChanged += steps => { _vm.SetBarSteps(bar, steps); ContentChanged(); };
        // Reset reopens the editor so it shows the reset steps. The reopen closes the current one
        // first.
        editor.ResetRequested += () => { _vm.ResetBar(bar); ContentChanged(); OpenStepEditor(bar, anchor); };
        editor.CloseRequested += CloseOverlay;
        editor.PlayRequested += () =>
        {
            if (_vm.CurrentTrack is { } track)
                _transport.PlayTrackSolo(track, bar * SequencerClock.TicksPerBar, (bar + 1) * SequencerClock.TicksPerBar);
        };
        _stepEditor = editor;
        ShowOverlay(editor, anchor);
    }

    /// <summary>
    /// The step editor has sixteen cells; a pattern with another step count is spread over them
    /// (an 8-step pattern fills every other cell) so no step is lost or read past its end.
    /// </summary>
    private static StrumStep[] ToSixteenSteps(StrumStep[] steps)
    {
        // Sixteen steps come back as the same array, not a copy.
        if (steps.Length == StepsPerBar) return steps;
        var cells = Enumerable.Repeat(StrumStep.Empty, StepsPerBar).ToArray();
        for (var i = 0; i < steps.Length; i++)
            if (i * StepsPerBar / steps.Length is var cell && cell < StepsPerBar && cells[cell].Direction == StrumDirection.None)
                cells[cell] = steps[i];
        return cells;
    }

    /// <summary>Techniques that play as plain notes, plus those whose articulation the instrument has.</summary>
    private IReadOnlySet<GuitarBassArticulation> SupportedTechniques()
    {
        // Without a track, only techniques that resolve to Sustain are offered.
        var supported = _vm.CurrentTrack is { } track ? _capabilities.GetSupportedArticulations(track) : new HashSet<Articulation>();
        return Enum.GetValues<GuitarBassArticulation>()
            .Where(t => TechniqueResolver.Resolve(t) is var a && (a == Articulation.Sustain || supported.Contains(a)))
            .ToHashSet();
    }

    // ── Tabs and fill ───────────────────────────────────────────────────

    private void SwitchTab(GuitarEditorViewModel.Tab tab)
    {
        _vm.SwitchTab(tab);
        SyncTimeline();
        SyncHeader();
    }

    private void ToggleFill()
    {
        if (_vm.HasFill) _vm.RemoveFill();
        else _vm.CreateFill();
        ContentChanged();
    }

    // ── Popovers ────────────────────────────────────────────────────────

    private void ShowOverlay(Control content, Point anchor)
    {
        var host = new Border
        {
            Child = content,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = Brush.Parse(KiwiPalette.Active.SurfaceRaised),
            BorderBrush = Brush.Parse(KiwiPalette.Active.Border),
            BorderThickness = new Thickness(1),
        };
        // The anchor is given in timeline coordinates. If the translation fails, it is used
        // unchanged.
        var at = _timeline.TranslatePoint(anchor, this) ?? anchor;
        // Measured before placement so its width is known. The popover is then kept between the
        // left edge and the editor's right edge.
        host.Measure(Size.Infinity);
        Canvas.SetLeft(host, Math.Max(0, Math.Min(at.X, Bounds.Width - host.DesiredSize.Width)));
        // Only the top is clamped, at 0.
        Canvas.SetTop(host, Math.Max(0, at.Y));
        _overlayLayer.Children.Add(host);
    }

    private void CloseOverlay()
    {
        _overlayLayer.Children.Clear();
        _chordPicker = null;
        _strumPicker = null;
        _stepEditor = null;
        // Keyboard focus returns to the editor after any popover closes.
        Focus();
    }

    private Point ChordAnchor(long tick)
    {
        // The metrics are rebuilt from the current width, zoom and scroll, so the anchor follows
        // scrolling.
        var m = new GuitarBarMetrics(_timeline.Bounds.Width, _timeline.VM.TotalBars, _timeline.VM.Zoom, _timeline.VM.ScrollX);
        return new Point(m.TickToX(tick), m.StrummingTop);
    }

    private Point StrumAnchor(int bar)
    {
        var m = new GuitarBarMetrics(_timeline.Bounds.Width, _timeline.VM.TotalBars, _timeline.VM.Zoom, _timeline.VM.ScrollX);
        return new Point(m.BarLeft(bar), m.TotalHeight);
    }

    // ── Sync ────────────────────────────────────────────────────────────

    private void ContentChanged()
    {
        SyncTimeline();
        SyncHeader();
        // Without a current track the timeline and header still refresh, but the composition is
        // not told.
        if (_vm.CurrentTrack is { } track) _composition.NotifyTrackContentChanged(track);
    }

    private void SyncTimeline()
    {
        var vm = _timeline.VM;
        vm.SectionLengthTicks = _vm.SectionLengthTicks;
        vm.TotalBars = _vm.TotalBars;
        vm.Pattern = _vm.ActivePattern;
        // The view model's fill bar is 1-based and the timeline's is 0-based, so fill bar 3 draws
        // at timeline bar 2. -1 means no fill.
        vm.FillBar = _vm.HasFill ? _vm.ResolvedFillBar - 1 : -1;
        vm.BarStrumNames = [.. Enumerable.Range(0, _vm.TotalBars).Select(_vm.GetBarStrumName)];
        _timeline.InvalidateVisual();
    }

    private void SyncHeader()
    {
        _instrumentPicker.SyncToTrack(_vm.CurrentTrack);
        var fill = _vm.ActiveTab == GuitarEditorViewModel.Tab.Fill;
        _grooveTab.FontWeight = fill ? FontWeight.Normal : FontWeight.Bold;
        _fillTab.FontWeight = fill ? FontWeight.Bold : FontWeight.Normal;
        _fillTab.IsEnabled = _vm.HasFill;
        _fillToggle.Content = _vm.HasFill ? "− Fill" : "+ Fill";
        _fillBarRow.IsVisible = _vm.HasFill;
        _fillBarLabel.Text = $"Bar {_vm.ResolvedFillBar}";
    }

    private void SyncSoundDesign()
    {
        SetToggle(_fretNoise, _vm.FretNoiseEnabled);
        SetToggle(_wah, _vm.WahEnabled);
        foreach (var (bit, toggle) in _wahTriggers)
            SetToggle(toggle, _vm.WahTriggers.HasFlag(bit));
        // Shows 2 as "+2", -1 as "-1" and 0 as "0".
        _octaveLabel.Text = _vm.OctaveOffset.ToString("+0;-0;0");
        _voicing.SelectedItem = _vm.VoicingStyle;
    }

    private static void SetToggle(KiwiIconToggle toggle, bool on)
    {
        toggle.SuppressEvents = true;
        toggle.IsChecked = on;
        toggle.SuppressEvents = false;
    }

    private static Button HeaderButton(string text, Action click)
    {
        var button = new Button
        {
            Content = text,
            FontSize = 13,
            Padding = new Thickness(8, 4),
            Focusable = false,
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) => click();
        return button;
    }
}
