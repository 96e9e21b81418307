/*
 * Builds a piano-roll editor for melodic and voice tracks. It stacks a header, a song-structure
 * ruler, a harmonic chord strip and the note grid, and adds pickers for articulation presets and
 * organ comping. Single notes, chords, arpeggios and chord progressions go into the current
 * Pattern, get recorded on Recorder for undo, and end with a redraw through RefreshAll. Most
 * insert paths first check that Pattern exists and that the grid allows an insert at the cursor.
 * ApplyTrackData chooses or creates the Pattern the grid edits, and SubscribeExtra re-applies the
 * chord-strip compile service whenever the key, track or section changes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Tortarix.Projects;
using Tortarix.Catalog;
using Tortarix.Catalog.Patterns;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Genre.Model;
using Tortarix.UI.Core;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.Piano.Tools;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Instruments.Shared.ComposeTools;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Articulation;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Piano;
using Tortarix.Audio;
using Tortarix.Theory;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.UI.Instruments.Piano;

internal sealed class PianoEditor : MelodicEditorBase
{
    /// <summary>
    /// Disabled until notes are selected; UpdateArticulationComboState toggles it on every grid
    /// selection change.
    /// </summary>
    private readonly KiwiComboBox _articulationCombo;
    private readonly ComposeToolStrip _composeStrip;
    /// <summary>
    /// Hidden unless UpdateOrganPresetVisibility finds the track's instrument is an organ.
    /// </summary>
    private readonly KiwiComboBox  _organPresetCombo;
    /// <summary>
    /// Set by ApplyTrackData to the section whose pattern the grid currently shows.
    /// </summary>
    private SectionRegion? _currentSection;
    /// <summary>
    /// Backing field for CandidateModeEnabled, whose setter raises CandidateModeChanged only when
    /// the value actually changes.
    /// </summary>
    private bool _candidateModeEnabled;

    internal PianoEditor(
        ProjectService projectService,
        CompositionService compositionService,
        IMidiOutput midiOutput,
        TransportService transport,
        PatternStore patternStore,
        IInstrumentLibrary instrumentLibrary,
        IInstrumentCapabilities instrumentCapabilities,
        IInstrumentLoader instrumentLoader,
        EditorServices editorServices)
        : base(projectService, compositionService, transport, midiOutput, patternStore, instrumentLibrary, instrumentCapabilities, instrumentLoader, editorServices)
    {
        // Choosing an entry runs ApplyArticulationPreset on the current selection, then returns
        // focus to the grid.
        _articulationCombo = EditorStripHelpers.BuildPresetPicker(
            patternStore.LoadPianoArticulationPatterns(),
            p => p.Name,
            ApplyArticulationPreset,
            FocusGrid,
            "Articulation (select notes)…");
        // Starts disabled because nothing can be selected before a pattern is loaded.
        _articulationCombo.IsEnabled = false;

        _organPresetCombo = EditorStripHelpers.BuildPresetPicker(
            patternStore.LoadOrganCompingPresets(),
            p => p.Name,
            ApplyOrganPreset,
            FocusGrid,
            "Organ comping…");
        _organPresetCombo.IsVisible = false;

        var chordDockSlot = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var header = BuildHeader("", tonePanel: chordDockSlot);

        _composeStrip = new ComposeToolStrip();
        // The compose strip holds a single tool, which is handed this editor.
        _composeStrip.AddTool(new CandidateModeTool(this));
        ComposeToolsPanel = _composeStrip;

        // SoundDesignStrip may be null, in which case neither picker is shown.
        SoundDesignStrip?.Children.Add(_articulationCombo);
        SoundDesignStrip?.Children.Add(_organPresetCombo);

        var chordStrip = editorServices.ChordStrip;
        // The chord strip takes the grid viewport's scale at construction.
        ChordStrip = new HarmonicChordStrip(chordStrip, patternStore, projectService, compositionService, editorServices)
        {
            Scale = Grid.Viewport.Scale,
        };
        // Each viewport change passes the current octave to the chord strip and redraws it.
        Grid.NoteGrid.ViewportChanged += () =>
        {
            ChordStrip.CurrentOctave = CurrentOctave;
            ChordStrip.InvalidateVisual();
        };
        var chordBorder = new Border
        {
            Child = ChordStrip,
            BorderBrush = KiwiStyle.MakeBrush(KiwiPalette.Fretboard),
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 3),
            Margin = new Avalonia.Thickness(0, 0, 0, 2),
        };

        Ruler = new SongStructureRuler(editorServices);
        // Re-raises the hint bar's collapse state as this editor's own event.
        Grid.HintBar.CollapsedChanged += c => KeyboardHintCollapsedChanged?.Invoke(c);

        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(Ruler, Dock.Top);
        DockPanel.SetDock(chordBorder, Dock.Top);

        // The order of these adds sets the top-to-bottom order of the docked rows, with the grid
        // added last below them.
        Children.Add(header);
        Children.Add(Ruler);
        Children.Add(chordBorder);
        Children.Add(Grid);

        Grid.NoteGrid.Interaction.SelectionChanged += UpdateArticulationComboState;

        // Going through the property also triggers RefreshAll.
        ShowGuides = true;

        InstrumentPicker.SyncToTrack(compositionService.CurrentTrack);

        // A null or empty set of active notes returns early and leaves the key strip unchanged.
        OnPlayheadVisualize = active =>
        {
            if (active is not { Count: > 0 }) return;
            Grid.KeyStrip.SetActiveNotes(new HashSet<int>(active));
        };
    }

    public IReadOnlyList<NoteEvent> PreviewNotes
    {
        get => Grid.NoteGrid.PreviewNotes;
        set { Grid.NoteGrid.PreviewNotes = value; RefreshAll(); }
    }
    public bool ShowGuides
    {
        get => Grid.ShowGuides;
        set { Grid.ShowGuides = value; RefreshAll(); }
    }

    protected override TrackType EditorTrackType => TrackType.Melodic;
    // Voice tracks are edited here too: their melody is the grid's pattern (ApplyTrackData).
    protected override bool HandlesTrackType(TrackType trackType) =>
        trackType is TrackType.Melodic or TrackType.Voice;

    internal HarmonicChordStrip ChordStrip { get; }

    internal override Control? ComposeToolsPanel { get; }

    internal bool KeyboardHintCollapsed
    {
        get => Grid.HintBar.Collapsed;
        set => Grid.HintBar.Collapsed = value;
    }
    internal event Action<bool>? KeyboardHintCollapsedChanged;

    public bool CandidateModeEnabled
    {
        get => _candidateModeEnabled;
        set
        {
            if (_candidateModeEnabled == value) return;
            _candidateModeEnabled = value;
            CandidateModeChanged?.Invoke(value);
        }
    }
    internal event Action<bool>? CandidateModeChanged;

    internal long NextInsertTick => InsertCursorTick;
    internal NoteGrid NoteGrid => Grid.NoteGrid;
    internal SongStructureRuler Ruler { get; }
    internal PianoRollViewport Viewport => Grid.Viewport;

    /// <summary>
    /// Adds one note and records a single AddNoteCommand. Unlike InsertNote, it does not check
    /// AllowsInsertAt and plays no audio.
    /// </summary>
    public void AddNote(NoteEvent note)
    {
        if (Pattern is null) return;
        Pattern.AddNote(note);
        Recorder.Record(new AddNoteCommand(note));
        RaiseNoteAdded(note);
        EnsureInsertVisible();
        RefreshAll();
    }

    private void ApplyArticulationPreset(PianoArticulationPatternDefinition preset)
    {
        if (Pattern is null) return;

        // Selection rule: a multi-selection wins, otherwise the single SelectedNote, otherwise
        // nothing, in which case the method returns.
        var interaction = Grid.NoteGrid.Interaction;
        var selected = interaction.SelectedNotes.Count > 0
            ? interaction.SelectedNotes.ToList()
            : interaction.SelectedNote is { } single
                ? [single]
                : [];
        if (selected.Count == 0) return;

        // The preset is mapped to a sequencer pattern and applied at the project BPM. An undo step
        // is recorded only when the service reports replaced notes, so an empty result leaves the
        // history untouched.
        var seqPattern = PianoPatternMapper.MapToSequencerPattern(preset);
        var (beforeNotes, afterNotes) = PianoArticulationEditService.ApplyPresetToSelection(
            Pattern, selected, seqPattern, ProjectService.Project.Bpm);

        if (beforeNotes.Length > 0)
            Recorder.Record(new BatchReplaceCommand(beforeNotes, afterNotes));
        RefreshAll();
    }

    /// <summary>
    /// Applies one articulation to the selection; a null articulation comes from the "Auto" menu
    /// item.
    /// </summary>
    private void ApplyArticulationToSelected(Articulation? articulation)
    {
        if (Pattern is null) return;

        var interaction = Grid.NoteGrid.Interaction;
        var selected = interaction.SelectedNotes.Count > 0
            ? interaction.SelectedNotes.ToList()
            : interaction.SelectedNote is { } single
                ? [single]
                : [];

        ArticulationPickerService.ApplyToNotes(Pattern, selected, articulation);
        RefreshAll();
    }

    /// <summary>
    /// Applies the organ comping preset, then voices the progression as block chords from
    /// <paramref name="startTick"/> and replaces the notes from there on.
    /// </summary>
    public void ApplyOrganComping(
        ChordProgressionDefinition progression,
        OrganCompingPresetDefinition preset,
        long startTick = 0)
    {
        // Needs both a key and a pattern. Without either, not even the preset is applied.
        if (CurrentKey is null || Pattern is null) return;

        // The preset sets the track's articulation profile before any notes are built, so it stays
        // in effect even when no rows come back.
        ApplyOrganPreset(preset);

        // Builds block chords from startTick to the pattern end at the current octave. The
        // existing pattern is passed only when startTick is past 0.
        var rows = ChordProgressionApplier.Build(
            progression, CurrentKey,
            ChordRhythmStyle.Block,
            startTick, Pattern.LengthTicks,
            CurrentOctave,
            startTick > 0 ? Pattern : null,
            null);

        if (rows.Count == 0) return;

        // Shifts rows so they are relative to startTick. For example, a chord at 3840 with
        // startTick 1920 is passed on at 1920.
        var notes = rows.Select(n => n with { StartTick = n.StartTick - startTick });
        ReplaceNotesFrom(startTick, notes);
    }

    /// <summary>
    /// F with no modifiers opens the articulation picker, but only when something is selected.
    /// Otherwise the key falls through to the base handling.
    /// </summary>
    public override bool HandleKeyDown(KeyEventArgs e)
    {
        // F — open the articulation picker for selected notes in this editor.
        if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.None && Pattern is not null)
        {
            if (Grid.NoteGrid.Interaction.SelectedNotes.Count > 0 ||
                Grid.NoteGrid.Interaction.SelectedNote.HasValue)
            {
                ShowArticulationPicker();
                return true;
            }
        }

        // Keys the base does not handle return false without a redraw.
        if (!base.HandleKeyDown(e)) return false;
        RefreshAll();
        return true;
    }

    /// <summary>
    /// Builds a pointer flyout with "Auto" plus the articulations for the track's instrument
    /// family. When capabilities report no supported articulations, the whole family vocabulary is
    /// shown. Tracks without an instrument get no menu.
    /// </summary>
    private void ShowArticulationPicker()
    {
        var interaction = Grid.NoteGrid.Interaction;
        if (interaction.SelectedNotes.Count == 0 &&
            interaction.SelectedNote is null)
        {
            return;
        }

        var track = CompositionService.CurrentTrack;
        if (track?.InstrumentId is null) return;

        var family = ArticulationVocabulary.ResolveFamily(track);
        var vocabulary = ArticulationVocabulary.ForFamily(family);
        var supported = Capabilities.GetSupportedArticulations(track);
        var visible = supported.Count > 0
            ? vocabulary.Where(supported.Contains).ToList()
            : vocabulary.ToList();

        var flyout = new MenuFlyout();

        var autoItem = new MenuItem { Header = "Auto (profile default)", FontSize = 13 };
        autoItem.Click += (_, _) => ApplyArticulationToSelected(null);
        flyout.Items.Add(autoItem);

        if (visible.Count > 0)
        {
            flyout.Items.Add(new Separator());
            foreach (var articulation in visible)
            {
                var item = new MenuItem
                {
                    Header = KeyswitchConfigDialog.FormatArticulationName(articulation),
                    FontSize = 13,
                };
                var captured = articulation;
                item.Click += (_, _) => ApplyArticulationToSelected(captured);
                flyout.Items.Add(item);
            }
        }

        // Opens at the pointer position over the note grid.
        flyout.ShowAt(Grid.NoteGrid, showAtPointer: true);
    }

    private void UpdateArticulationComboState()
    {
        var interaction = Grid.NoteGrid.Interaction;
        var hasSelection = interaction.SelectedNotes.Count > 0 || interaction.SelectedNote.HasValue;
        _articulationCombo.IsEnabled = hasSelection;
    }

    private void UpdateOrganPresetVisibility(string? instrumentId)
        => _organPresetCombo.IsVisible = OrganCompingMapper.IsOrganInstrument(InstrumentLibrary, instrumentId);

    /// <summary>
    /// Only swaps the current track's articulation profile for one built from the preset; no notes
    /// change.
    /// </summary>
    private void ApplyOrganPreset(OrganCompingPresetDefinition preset)
    {
        var track = CompositionService.CurrentTrack;
        var pattern = OrganCompingMapper.MapPreset(preset);
        track.ArticulationProfile = new OrganCompingProfile(pattern);
    }

    /// <summary>
    /// The insert check uses one note's duration at the cursor. An empty expansion inserts nothing.
    /// </summary>
    public override void InsertArpeggio(
        Chord chord,
        ArpeggioPatternDefinition pattern,
        long noteDuration,
        float velocity = 0.8f,
        OctaveNudge nudge = OctaveNudge.None)
    {
        if (!Grid.NoteGrid.AllowsInsertAt(InsertCursorTick, noteDuration) || Pattern is null) return;

        var notes = MelodyReceiverHelper.ExpandArpeggio(
            chord, pattern, InsertCursorTick, noteDuration,
            CurrentOctave, velocity, Pattern, nudge);

        if (notes.Length == 0) return;

        InsertBatch(notes);
    }

    /// <summary>
    /// Voices the chord against the existing pattern at the current octave. Each voiced pitch
    /// becomes a note with the same start, duration and velocity.
    /// </summary>
    public override void InsertChord(Chord chord, long duration, float velocity = 0.8f, bool playAudio = true, OctaveNudge nudge = OctaveNudge.None)
    {
        if (!Grid.NoteGrid.AllowsInsertAt(InsertCursorTick, duration) || Pattern is null) return;

        var startTick = InsertCursorTick;
        var voiced = MelodyReceiverHelper.VoiceLeadChord(
            chord, startTick, Pattern, CurrentOctave, nudge);

        var notes = new NoteEvent[voiced.Length];
        for (var i = 0; i < voiced.Length; i++)
        {
            notes[i] = new NoteEvent(voiced[i], startTick, duration, velocity);
        }

        InsertBatch(notes, playAudio);
    }

    /// <summary>
    /// Uses the octave argument, not CurrentOctave. Audio preview plays as Sustain for the note's
    /// duration.
    /// </summary>
    public override void InsertNote(PitchClass pc, long duration, int octave = 4, float velocity = 0.8f, bool playAudio = true)
    {
        if (!Grid.NoteGrid.AllowsInsertAt(InsertCursorTick, duration) || Pattern is null) return;

        var note = new Note(pc, octave);
        var evt = new NoteEvent(note, InsertCursorTick, duration, velocity);
        Pattern.AddNote(evt);
        Recorder.Record(new AddNoteCommand(evt));
        if (playAudio)
            Grid.NoteGrid.MidiOutput?.NoteOn(Grid.NoteGrid.TrackId, Grid.InstrumentId, evt.MidiNote, velocity, Articulation.Sustain, duration);

        RaiseNoteAdded(evt);
        EnsureInsertVisible();
        RefreshAll();
    }

    /// <summary>
    /// A width of 0 or less means the grid has no layout yet, so scrolling is skipped.
    /// </summary>
    private void EnsureInsertVisible()
    {
        double width = Grid.NoteGrid.Bounds.Width;
        if (width <= 0) return;
        Grid.Viewport.EnsureTickVisible(InsertCursorTick, width);
    }

    /// <summary>
    /// Notes are added inside Recorder.RunUndoRedo and then recorded once as a BatchAddCommand, so
    /// the whole batch is one command. Callers check Pattern before calling, which is why the
    /// null-forgiving access is used.
    /// </summary>
    private void InsertBatch(NoteEvent[] notes, bool playAudio = true)
    {
        Recorder.RunUndoRedo(() =>
        {
            foreach (var n in notes)
            {
                Pattern!.AddNote(n);
                if (playAudio)
                    Grid.NoteGrid.MidiOutput?.NoteOn(Grid.NoteGrid.TrackId, Grid.InstrumentId, n.MidiNote, n.Velocity, Articulation.Sustain, n.DurationTicks);
                RaiseNoteAdded(n);
            }
        });
        Recorder.Record(new BatchAddCommand(notes));
        EnsureInsertVisible();
        RefreshAll();
    }

    /// <summary>
    /// Connects the chord strip to the bus and compiles the current section right away, so the
    /// strip has content before any message arrives.
    /// </summary>
    protected override void SubscribeExtra(IMessageBus bus)
    {
        ChordStrip.Connect(bus);

        var compileService = EditorServices.ChordStrip;

        var sec = CompositionService.CurrentSection;
        if (sec is not null)
        {
            ChordStrip.VM.SectionLengthTicks = sec.LengthTicks;
            compileService.Apply(sec, CompositionService.Key);
        }

        // A key change with no current section is ignored.
        bus.Subscribe<MusicalKeyChangedMessage>(msg =>
        {
            if (CompositionService.CurrentSection is { } s)
                compileService.Apply(s, msg.Key);
        });
        bus.Subscribe<TrackChangedMessage>(msg => compileService.Apply(msg.Section, msg.Context.Key));
        bus.Subscribe<SectionChangedMessage>(msg => compileService.Apply(msg.Section, msg.Context.Key));
    }

    /// <summary>
    /// Resolves the editing pattern, shows it in the grid, then places the resolved chords back to
    /// back from the insert cursor at velocity 0.8.
    /// </summary>
    internal async void ApplyChordProgression(ChordProgressionDefinition progression)
    {
        if (CurrentKey is null) return;

        var pattern = await CompositionService.ResolveForEditing(
            CompositionService.CurrentSection, CompositionService.CurrentTrack)
            as Pattern;
        if (pattern is null) return;

        Grid.Pattern = pattern;

        var resolved = ChordProgressionResolver.Resolve(progression, CurrentKey, null);
        var notes = new List<NoteEvent>();
        var tick = InsertCursorTick;

        // The loop stops at the first chord that would start at or past the pattern end, though
        // the last placed chord may run beyond it. For example, with a length of 7680, the cursor
        // at 5760 and 1920-tick chords, only one chord is placed.
        foreach (var (chord, duration) in resolved)
        {
            if (tick >= pattern.LengthTicks)
                break;

            var voiced = MelodyReceiverHelper.VoiceLeadChord(
                chord, tick, pattern, CurrentOctave, OctaveNudge.None);

            foreach (var n in voiced)
                notes.Add(new NoteEvent(n, tick, duration, 0.8f));

            tick += duration;
        }

        if (notes.Count > 0)
        {
            var arr = notes.ToArray();
            foreach (var n in arr)
                pattern.AddNote(n);
            // All chord notes are added directly and then recorded as a single batch.
            Recorder.Record(new BatchAddCommand(arr));
        }

        RefreshAll();
        ((InputElement)this).Focus();
    }

    /// <summary>
    /// This editor shows no snap label.
    /// </summary>
    protected override void UpdateSnapLabel() { }

    /// <summary>
    /// baseC is the MIDI C of the track octave, with octave 4 giving 60. The range is ±24 clamped
    /// to 0–127: octave 4 gives (36, 84) and octave 0 gives (0, 36).
    /// </summary>
    protected override (int Low, int High) GetDefaultPlayableRange(Track track)
    {
        // Default ±2 octaves around the track's base octave.
        var baseC = (track.Octave + 1) * 12;
        return (Math.Max(baseC - 24, 0), Math.Min(baseC + 24, 127));
    }

    /// <summary>
    /// Assigning an instrument updates both the playable range and the organ picker's visibility.
    /// </summary>
    protected override void OnInstrumentAssigned(Track track)
    {
        ApplyInstrumentRange(track);
        UpdateOrganPresetVisibility(track.InstrumentId);
    }

    /// <summary>
    /// Uses the grid's current instrument id to decide whether the organ picker shows.
    /// </summary>
    protected override void OnTrackChanged() => UpdateOrganPresetVisibility(Grid.InstrumentId);

    /// <summary>
    /// Without a context pattern, the pattern is resolved synchronously by blocking on the task. A
    /// plain Pattern is used as is and a VoicePattern contributes its Melody. Anything else gets a
    /// new pattern sized to the section end, or four bars when that is unknown.
    /// </summary>
    protected override void ApplyTrackData(Track track, SectionRegion section, EditorContext context)
    {
        // A section the track has nothing in yet gets its pattern placed, so the first note has
        // somewhere to go.
        var ctxPattern = context.Pattern ?? CompositionService.ResolveForEditing(section, track).GetAwaiter().GetResult();
        var target = ctxPattern as Pattern ?? (ctxPattern as VoicePattern)?.Melody
                     ?? new Pattern($"{section.Name} — {track.Name}", lengthTicks: context.Extent.SectionEndTick ?? SequencerClock.TicksPerBar * 4L);
        // A pasted section-length voice pattern legitimately runs to its real section length —
        // only a loop-length-capped pattern is trimmed to the shared editing extent.
        if (ctxPattern is not VoicePattern && context.Extent.SectionEndTick is { } sectionEnd &&
            target.LengthTicks > sectionEnd)
            target.Resize(sectionEnd);

        _currentSection = section;

        Grid.NoteGrid.SectionRole = section.Role;
        Grid.Pattern = target;
        Grid.TrackId = track.NativeTrackId;
        Grid.InstrumentId = track.InstrumentId ?? "";
        // Clears the playhead position and scrolls to the start for the newly shown pattern.
        Grid.PlayheadTick = -1;
        Grid.Viewport.ScrollX = 0;
        RefreshAll();
    }

    /// <summary>
    /// These group and grid-sync hooks are left empty in this editor.
    /// </summary>
    protected override void EnsureActiveGroup() { }
    protected override void RebuildGridPattern() { }
    protected override void AddNoteToCurrentGroup(NoteEvent note) { }

    protected override void OnNoteModifiedInGrid(NoteEvent oldNote, NoteEvent newNote) { }
    protected override void OnNoteRemovedFromGrid(NoteEvent note) { }

    /// <summary>
    /// Syncing only redraws the chord strip.
    /// </summary>
    protected override void SyncStrips()
    {
        ChordStrip.InvalidateVisual();
    }

    /// <summary>
    /// Scale focus on the key strip shows only when guides are visible and the grid's scale focus
    /// is on. The chord strip redraws after the base refresh.
    /// </summary>
    public override void RefreshAll()
    {
        Grid.KeyStrip.ScaleFocusMode = Grid.NoteGrid.ShowGuides && Grid.NoteGrid.ScaleFocusMode;
        base.RefreshAll();
        ChordStrip.InvalidateVisual();
    }
}
