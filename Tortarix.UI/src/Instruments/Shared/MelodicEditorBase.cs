using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Audio;
using Tortarix.Catalog.Patterns;
using Tortarix.Core;
using Tortarix.Generative.Grading;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Instruments.Drums;
using Tortarix.UI.Instruments.Piano;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;
using Tortarix.Core.Instruments;
using AvaloniaInput = Avalonia.Input;

namespace Tortarix.UI.Instruments.Shared;

internal abstract class MelodicEditorBase : DockPanel, IMelodicEditor
{
    private readonly KiwiComboBox _ghostSourceCombo;
    private readonly EditorKeyboardHandler _keyboardHandler;
    private readonly Action _refreshGhostSourcePicker;
    private readonly bool _suppressEffectsEvent;
    private readonly TransportService _transport;
    private readonly KiwiIconToggle _auditionLoopToggle;

    protected readonly IInstrumentCapabilities Capabilities;
    protected readonly CompositionService CompositionService;
    protected readonly EditorServices EditorServices;
    internal readonly EditorGridPanel Grid;
    protected readonly IInstrumentLibrary InstrumentLibrary;
    protected readonly PatternStore PatternStore;
    protected readonly ProjectService ProjectService;
    protected readonly NoteEditRecorder Recorder;
    private Func<PitchClass, Theory.Harmonies.Chord?>? _autoChordResolver;
    private PlayheadObserver? _playheadObserver;

    protected MelodicEditorBase(
        ProjectService projectService,
        CompositionService compositionService,
        TransportService transport,
        IMidiOutput midiOutput,
        PatternStore patternStore,
        IInstrumentLibrary instrumentLibrary,
        IInstrumentCapabilities capabilities,
        IInstrumentLoader instrumentLoader,
        EditorServices editorServices)
    {
        CompositionService = compositionService;
        Capabilities = capabilities;
        EditorServices = editorServices;

        ProjectService = projectService;
        PatternStore = patternStore;
        InstrumentLibrary = instrumentLibrary;
        Grid = new EditorGridPanel(midiOutput, editorServices);
        Grid.HintBar.MelodyReceiver = this;
        Grid.CurrentKey = compositionService.Key;

        Recorder = new NoteEditRecorder(Grid.NoteGrid);
        _keyboardHandler = new EditorKeyboardHandler(
            Grid.NoteGrid,
            transport,
            () => compositionService.CurrentTrack,
            Grid.HintBar,
            Recorder,
            Grid.Viewport);

        Focusable = true;

        // Instrument navigator button (shared)
        InstrumentPicker = new InstrumentNavigatorButton(
            instrumentLibrary, instrumentLoader, projectService,
            () => compositionService.CurrentTrack, EditorTrackType,
            capabilities, editorServices.GeneratedMidiRouting);

        // FX toggle for the per-note effects editor (popover)
        EffectsToggle = EditorStripHelpers.BuildFxToggle(isOn => EffectsToggled?.Invoke(isOn), ref _suppressEffectsEvent);

        // Audition-loop toggle (LOOP | ○): repeats a four-bar window at the
        // playback cursor. See TransportService.ToggleAuditionLoop.
        _transport = transport;
        _auditionLoopToggle = EditorStripHelpers.BuildAuditionLoopToggle(
            isOn => _transport.ToggleAuditionLoop(
                compositionService.CurrentTrack,
                Grid.NoteGrid.PlaybackCursorTick,
                4 * SequencerClock.TicksPerBar));
        compositionService.PlaybackStarted += () =>
        {
            // The loop toggle follows playback start and stop; events are suppressed so mirroring
            // the state does not call ToggleAuditionLoop again.
            _auditionLoopToggle.SuppressEvents = true;
            _auditionLoopToggle.IsChecked = true;
            _auditionLoopToggle.SuppressEvents = false;
        };
        compositionService.PlaybackStopped += () =>
        {
            // Same mirroring on stop; without suppression, unchecking would toggle the audition
            // loop back on the transport.
            _auditionLoopToggle.SuppressEvents = true;
            _auditionLoopToggle.IsChecked = false;
            _auditionLoopToggle.SuppressEvents = false;
        };

        SnapLabel = new TextBlock
        {
            Text = "Snap: 1/8",
            FontSize = 13,
            Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.SubText1),
            Margin = new Thickness(12, 4)
        };

        // Ghost notes source picker (shared)
        (_ghostSourceCombo, _refreshGhostSourcePicker) = EditorStripHelpers.BuildGhostSourcePicker(
            compositionService, () => projectService.Project.Tracks);

        // ── Wire grid events ──
        Grid.KeyStrip.NoteRequested += (midi) =>
        {
            // Key-strip presses insert at the insert cursor with the current draw length; a
            // blocked slot or a missing pattern drops the press silently.
            if (Grid.Pattern == null) return;
            long duration = Grid.DrawDuration;
            if (!Grid.NoteGrid.AllowsInsertAt(Grid.InsertCursorTick, duration))
                return;
            var note = Note.FromMidi(midi);
            // When a resolver is set and yields a chord, a key press inserts that chord in place
            // of a single note.
            var autoChord = AutoChordResolver?.Invoke(note.Pitch);
            if (autoChord is not null)
                InsertChord(autoChord, duration, playAudio: false, nudge: OctaveNudge.None);
            else
                InsertNote(note.Pitch, duration, note.Octave, playAudio: false);
            // InsertNote and InsertChord do not call NotifyContentChanged themselves, so the
            // key-strip path reports the change here.
            NotifyContentChanged();
        };
        Grid.VelocityLane.GestureStarted += () => Recorder.BeginGroup();
        Grid.VelocityLane.GestureEnded += () => Recorder.EndGroup();

        Grid.NoteGrid.NoteAdded += (note) =>
        {
            EnsureActiveGroup();
            AddNoteToCurrentGroup(note);
            SyncStrips();
        };

        Grid.NoteGrid.NoteModified += (old, updated) =>
        {
            // The flag is raised only for the span of the subclass callback, so SyncGridPattern
            // refreshes the grid instead of rebuilding the pattern the grid is still editing.
            IsGridDrivenEdit = true;
            OnNoteModifiedInGrid(old, updated);
            SyncStrips();
            IsGridDrivenEdit = false;
        };

        Grid.NoteGrid.NoteRemoved += (note) =>
        {
            // Same guard as for modification: a removal that began in the grid must not trigger a
            // pattern rebuild underneath it.
            IsGridDrivenEdit = true;
            OnNoteRemovedFromGrid(note);
            SyncStrips();
            IsGridDrivenEdit = false;
        };

        _keyboardHandler.NoteAdded += (note) =>
        {
            EnsureActiveGroup();
            AddNoteToCurrentGroup(note);
            NotifyContentChanged();
        };
        _keyboardHandler.DegreeEntered += NotifyContentChanged;
        _keyboardHandler.NoteDeleted += (note) =>
        {
            OnNoteRemovedFromGrid(note);
            NotifyContentChanged();
        };
        // Any grid edit clears the section grade, because it was computed for the notes as they
        // were before.
        Grid.NoteAdded += (note) => { ClearGradeOnEdit(); NotifyContentChanged(); NoteAdded?.Invoke(note); };
        Grid.NoteRemoved += (note) => { ClearGradeOnEdit(); NotifyContentChanged(); NoteRemoved?.Invoke(note); };
        Grid.NoteModified += (o, n) => { ClearGradeOnEdit(); NotifyContentChanged(); NoteModified?.Invoke(o, n); };
        Grid.DrawDurationChanged += (d) => DrawDurationChanged?.Invoke(d);

        InstrumentPicker.InstrumentAssigned += (track) =>
        {
            Grid.TrackId = track.NativeTrackId;
            Grid.InstrumentId = track.InstrumentId ?? "";
        };
    }

    // ── Abstract members (subclasses plug in instrument-specific code) ──

    protected abstract TrackType EditorTrackType { get; }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="trackType"/> is handled by this editor.
    /// Override to accept multiple track types (e.g. piano also handles Bass).
    /// </summary>
    protected virtual bool HandlesTrackType(TrackType trackType) => trackType == EditorTrackType;

    /// <summary>
    /// Optional control rendered right after the FX toggle in the editor's header strip
    /// (e.g. the piano's CMP MIDI picker). Listing it here keeps the whole header rail
    /// responsive: controls that don't fit spill into the trailing "Other" popover via
    /// <see cref="ResponsiveToolStrip"/>, rather than bleeding past the panel edge.
    /// </summary>
    internal virtual Control? ComposeToolsPanel => null;
    protected KiwiIconToggle EffectsToggle { get; }
    internal KiwiIconToggle GuideToggle { get; private set; } = null!;
    internal InstrumentNavigatorButton InstrumentPicker { get; }
    protected bool IsGridDrivenEdit { get; private set; }
    protected Action<List<int>?>? OnPlayheadVisualize { get; set; }
    protected TextBlock SnapLabel { get; }

    /// <summary>
    /// Optional control rendered in a dedicated row directly beneath the header strip.
    /// The 505 editor uses this to give its (many) sound-design controls a full-width
    /// row instead of cramming them into the header beside track info.
    /// </summary>
    internal virtual Control? SoundDesignContent => null;

    /// <summary>
    /// The editor's own Sound Design strip (response curve, effects, …), assigned
    /// during construction in <see cref="BuildHeader"/>. Exposed so the window can surface
    /// the same content in the floating-panel system — a panel is then re-hosted by moving
    /// this panel, so it always drives the *current* editor and never goes stale when tracks
    /// are switched (a bound panel type can't be rebuilt per track). Internal: the same
    /// assembly consumes it; a non-internal type here would be inaccessible across the
    /// assembly boundary.
    /// </summary>
    internal StackPanel? SoundDesignStrip { get; private set; }

    /// <summary>
    /// Hosts the editor's sound-design CONTROLS (e.g. the drum preset mini-rail) so the
    /// floating-panel bridge can re-host the live instance — same control the dock shows
    /// for the current track, avoiding a second, briefly-unbound instance. Assigned
    /// during <see cref="BuildHeader"/>; null until then.
    /// </summary>
    internal ContentControl? AutoControlsHost { get; private set; }
    NoteEditRecorder IMelodicEditor.Recorder => Recorder;

    // ── IMelodyReceiver ──

    public Pattern? Pattern => Grid.Pattern;

    public IReadOnlyList<NoteEvent> SelectedNotes
    {
        get
        {
            var sel = Grid.NoteGrid.Interaction;
            if (sel.SelectedNotes.Count > 0)
                return System.Linq.Enumerable.ToArray(sel.SelectedNotes);
            if (sel.SelectedNote is { } single)
                return [single];
            return Array.Empty<NoteEvent>();
        }
    }

    /// <summary>
    /// Restores the transpose selection after an optimistic local note update.
    /// Delegates straight to the grid's interaction controller.
    /// </summary>
    public void SetSelectedNotes(IReadOnlyList<NoteEvent> notes)
    {
        Grid.NoteGrid.Interaction.SelectNotes(notes);
        RefreshAll();
    }

    public MusicalKey CurrentKey
    {
        get => Grid.CurrentKey;
        set => Grid.CurrentKey = value;
    }

    public string InstrumentId => Grid.InstrumentId;
    public long InsertCursorTick => Grid.InsertCursorTick;
    public long PlaybackCursorTick
    {
        get => Grid.NoteGrid.PlaybackCursorTick;
        set => Grid.NoteGrid.PlaybackCursorTick = value;
    }
    public long PlayheadTick { get => Grid.PlayheadTick; set { OnPlayheadTickSet(value); Grid.PlayheadTick = value; } }
    public long DrawDuration { get => Grid.DrawDuration; set => Grid.DrawDuration = value; }
    public event Action<long>? DrawDurationChanged;

    public Func<PitchClass, Theory.Harmonies.Chord?>? AutoChordResolver
    {
        get => _autoChordResolver;
        set { _autoChordResolver = value; Grid.HintBar.AutoChordResolver = value; }
    }

    public event Action<NoteEvent>? NoteAdded;
    public event Action<NoteEvent>? NoteRemoved;
    public event Action<NoteEvent, NoteEvent>? NoteModified;
    public event Action<bool>? EffectsToggled;

    public SectionGrade? CurrentGrade { get; private set; }
    public event Action<SectionGrade?>? GradeChanged;

    public void SetCurrentGrade(SectionGrade? grade)
    {
        // Reference equality stops repeated assignment of the same grade object from raising
        // GradeChanged and redrawing.
        if (ReferenceEquals(CurrentGrade, grade)) return;
        CurrentGrade = grade;
        Grid.NoteGrid.CurrentGrade = grade;
        GradeChanged?.Invoke(grade);
        Grid.NoteGrid.InvalidateVisual();
    }

    private void ClearGradeOnEdit()
    {
        // Skipped when no grade is held, so each edit does not raise GradeChanged with null again.
        if (CurrentGrade is null) return;
        SetCurrentGrade(null);
    }

    private void NotifyContentChanged()
    {
        var track = CompositionService.CurrentTrack;
        // Read-only tracks are never reported as changed, and with no current track nothing is
        // reported.
        if (track is not null && !track.IsReadOnly)
            CompositionService.NotifyTrackContentChanged(track);
    }
    public void SetEffectsToggle(bool enabled)
    {
        // Suppression keeps a programmatic change from raising EffectsToggled, which would echo
        // back to whoever set the state.
        EffectsToggle.SuppressEvents = true;
        EffectsToggle.IsChecked = enabled;
        EffectsToggle.SuppressEvents = false;
    }

    public bool KeyboardHintVisible
    {
        get => Grid.HintBar.IsVisible;
        set => Grid.HintBar.IsVisible = value;
    }

    public virtual void RefreshAll() => Grid.RefreshAll();

    /// <summary>
    /// Replaces notes from <paramref name="fromTick"/> forward with the given notes, whose
    /// ticks are relative to <paramref name="fromTick"/>. Messages from the hosted editor are already in the editor's
    /// current key, so we use PartialReplaceCommand directly — the untransposing
    /// PinDeviationsCommand is only needed for freshly AI-generated content crossing key boundaries.
    /// </summary>
    public virtual void ReplaceNotesFrom(long fromTick, IEnumerable<NoteEvent> notes)
    {
        var pattern = Grid.Pattern;
        if (pattern == null) return;

        // Every note starting at or after fromTick is replaced, including notes that begin earlier
        // and do not appear in the new list are kept.
        var removed = pattern.Events.Where(n => n.StartTick >= fromTick).ToArray();
        // Incoming ticks are relative, so a note at 0 with fromTick 1920 lands at 1920; each event
        // is copied before shifting.
        var added = notes.Select(n => n with { StartTick = n.StartTick + fromTick }).ToArray();

        var cmd = new PartialReplaceCommand(removed, added);
        cmd.Execute(pattern);
        Recorder.Record(cmd);

        SyncVmFromGridPattern();
        RefreshAll();
    }

    public virtual void ReplaceNotes(IReadOnlyList<NoteEvent> removed, IReadOnlyList<NoteEvent> added)
    {
        var pattern = Grid.Pattern;
        if (pattern == null)
            return;
        // An empty replace is skipped so no no-op command goes onto the undo stack.
        if (removed.Count == 0 && added.Count == 0)
            return;

        var cmd = new PartialReplaceCommand(removed.ToArray(), added.ToArray());
        cmd.Execute(pattern);
        Recorder.Record(cmd);

        SyncVmFromGridPattern();
        RefreshAll();
    }

    public void FocusEditor()
    {
        Focus();
    }

    /// <summary>Hands the keys back to the grid (after a header picker took focus); the editor receives them for it.</summary>
    protected void FocusGrid() => FocusEditor();

    public long GetFromTick() => PlaybackCursorTick;
    public long GetStopAtTick() => InsertCursorTick;

    public virtual bool HandleKeyDown(AvaloniaInput.KeyEventArgs e)
    {
        Logger.Debug($"[{GetType().Name}] HandleKeyDown: Key={e.Key} Mods={e.KeyModifiers} " +
            $"Pattern={(Grid.Pattern == null ? "null" : $"{Grid.Pattern.Events.Count} notes")} " +
            $"Selected={Grid.NoteGrid.Interaction.SelectedNote.HasValue}");

        // G toggles the staff guides (grid-level display, not a pattern edit) — handled
        // here, ahead of the read-only guard, like the audition transport keys in the
        // keyboard handler.
        if (e.Key == AvaloniaInput.Key.G && e.KeyModifiers == AvaloniaInput.KeyModifiers.None)
        {
            Grid.ShowGuides = !Grid.ShowGuides;
            GuideToggle.IsChecked = Grid.ShowGuides;
            RefreshAll();
            return true;
        }

        var hostTrack = CompositionService.CurrentTrack;
        // Read-only tracks leave keys unconsumed so they reach the transport; only the G guide
        // toggle above works there.
        if (hostTrack?.IsReadOnly ?? false) return false; // don't consume keys away from the transport
        // The keypad decimal key is an undo shortcut, active only while a pattern is loaded.
        if (e.Key == AvaloniaInput.Key.Decimal && Grid.Pattern != null)
        {
            Undo();
            return true;
        }

        bool result = _keyboardHandler.Handle(e, Grid.Pattern, UpdateSnapLabel, SyncStrips);
        Logger.Debug($"[{GetType().Name}] HandleKeyDown result={result}");
        return result;
    }

    public void Subscribe(IMessageBus bus)
    {
        bus.Subscribe<TrackChangedMessage>(msg =>
        {
            // Messages for track types this editor does not handle are ignored, so each editor
            // only reacts to its own tracks.
            if (!HandlesTrackType(msg.Context.TrackType)) return;
            Grid.ReadOnly = msg.Track.IsReadOnly;
            Grid.NoteGrid.Extent = msg.Context.Extent;
            // Track data is applied before SyncGridPattern, because rebuilding the grid pattern
            // reads that data.
            ApplyTrackData(msg.Track, msg.Section, msg.Context);
            ApplyGhostNotes(msg.Context.GhostNotes);
            InstrumentPicker.SyncToTrack(msg.Track);
            OnInstrumentAssigned(msg.Track);
            SyncGridPattern();
            SyncStrips();
            OnTrackChanged();
            _refreshGhostSourcePicker();
            // A grade from the previous track or section does not apply to the new content.
            ClearGradeOnEdit();
        });

        bus.Subscribe<SectionChangedMessage>(msg =>
        {
            if (!HandlesTrackType(msg.Context.TrackType)) return;
            Grid.ReadOnly = msg.Track.IsReadOnly;
            Grid.NoteGrid.Extent = msg.Context.Extent;
            ApplyTrackData(msg.Track, msg.Section, msg.Context);
            ApplyGhostNotes(msg.Context.GhostNotes);
            SyncGridPattern();
            SyncStrips();
            OnTrackChanged();
            _refreshGhostSourcePicker();
            ClearGradeOnEdit();
        });

        bus.Subscribe<HarmonicProgressionChangedMessage>(_ => ClearGradeOnEdit());

        bus.Subscribe<GhostNotesChangedMessage>(msg =>
        {
            ApplyGhostNotes(msg.GhostNotes);
            Grid.NoteGrid.InvalidateVisual();
        });

        bus.Subscribe<TrackListChangedMessage>(_ => _refreshGhostSourcePicker());

        bus.Subscribe<MusicalKeyChangedMessage>(msg =>
        {
            CurrentKey = msg.Key;
            RefreshAll();
        });

        bus.Subscribe<InstrumentAssignedMessage>(msg =>
        {
            // Only assignments to the track being edited are applied; other tracks are left to
            // their own editors.
            if (ReferenceEquals(msg.Track, CompositionService.CurrentTrack))
            {
                // A newly assigned instrument resets the track octave to that instrument's natural
                // centre, with 4 as the fallback argument.
                msg.Track.Octave = InstrumentRangeService.NaturalCenterOctave(Capabilities, msg.Track.InstrumentId, 4);
                OnInstrumentAssigned(msg.Track);
                RefreshAll();
            }
        });

        // The observer callback sets PlayheadTick before computing highlights, so
        // OnPlayheadTickSet runs first; 16 is passed through to the observer as given.
        _playheadObserver = new PlayheadObserver(CompositionService, tick =>
        {
            PlayheadTick = tick;
            OnPlayheadTick(tick);
            RefreshAll();
        }, 16);

        SubscribeExtra(bus);
    }

    public int CurrentOctave => Grid.HintBar.Octave;

    /// <summary>
    /// Pitch range to ask generative VoiceLines to target: the octave band the editor is
    /// currently showing (one octave at a time — the hint bar's Octave up/down moves it).
    /// Derived from the exact viewport mapping when the grid is laid out, so what the user
    /// sees and what's generated never diverge; falls back to the centre octave band before
    /// the first layout. The template only rejects notes outside this band, so a wider
    /// generation range would silently land nothing on screen.
    /// </summary>
    public (int Min, int Max) GenerationMidiRange
    {
        get
        {
            double h = Grid.NoteGrid.Bounds.Height;
            // Once the grid has a real height the viewport mapping decides the band, so the
            // generated range matches what is on screen.
            if (h > 0) return Grid.Viewport.GenerationMidiRange(h);
            // Octave numbering puts C of octave n at MIDI (n + 1) * 12, so octave 4 gives mid 60
            // and the fallback band 48..71, clamped to the MIDI range 0..127.
            int mid = (CurrentOctave + 1) * 12;
            return (Math.Max(0, mid - 12), Math.Min(127, mid + 11));
        }
    }

    public virtual void InsertNote(PitchClass pc, long duration, int octave = 4, float velocity = 0.8f, bool playAudio = true)
    {
        if (!Grid.NoteGrid.AllowsInsertAt(Grid.InsertCursorTick, duration))
            return;

        EnsureActiveGroup();
        var note = new Note(pc, octave);
        var range = Grid.PlayableRange;
        // Clamping moves an out-of-range pitch to the nearest playable edge instead of rejecting
        // the insert.
        if (range.Low >= 0)
            note = Note.FromMidi(Math.Clamp(note.MidiNote, range.Low, range.High));
        var ev = new NoteEvent(note, Grid.InsertCursorTick, duration, velocity);

        // The group update runs inside RunUndoRedo and the add command is recorded after it, so
        // the change is applied once and undo can reverse it.
        Recorder.RunUndoRedo(() => AddNoteToCurrentGroup(ev));
        Recorder.Record(new AddNoteCommand(ev));

        if (playAudio)
            Grid.NoteGrid.MidiOutput?.NoteOn(Grid.NoteGrid.TrackId, Grid.InstrumentId, ev.MidiNote, velocity, Articulation.Sustain, duration);

        NoteAdded?.Invoke(ev);
        SyncStrips();
    }

    public virtual void InsertChord(Theory.Harmonies.Chord chord, long duration, float velocity = 0.8f, bool playAudio = true, OctaveNudge nudge = OctaveNudge.None)
    {
        if (!Grid.NoteGrid.AllowsInsertAt(Grid.InsertCursorTick, duration))
            return;

        EnsureActiveGroup();
        var voicing = MelodyReceiverHelper.VoiceLeadChord(chord, Grid.InsertCursorTick, Grid.Pattern, CurrentOctave, nudge);
        var range = Grid.PlayableRange;
        var batch = new NoteEvent[voicing.Length];

        // All notes of the chord are added within one RunUndoRedo call and recorded as one
        // BatchAddCommand, so a single undo removes the whole chord.
        Recorder.RunUndoRedo(() =>
        {
            for (int i = 0; i < voicing.Length; i++)
            {
                int midi = voicing[i].MidiNote;
                // A negative low bound means no playable range is set, so pitches stay unclamped;
                // otherwise each voice is pulled inside the range.
                if (range.Low >= 0) midi = Math.Clamp(midi, range.Low, range.High);
                var ev = new NoteEvent(Note.FromMidi(midi), Grid.InsertCursorTick, duration, velocity);
                batch[i] = ev;
                AddNoteToCurrentGroup(ev);
                if (playAudio)
                    Grid.NoteGrid.MidiOutput?.NoteOn(Grid.NoteGrid.TrackId, Grid.InstrumentId, ev.MidiNote, velocity, Articulation.Sustain, duration);
            }
        });

        Recorder.Record(new BatchAddCommand(batch));
        // Listeners hear only the last note of the batch, not one event per voice.
        if (batch.Length > 0) NoteAdded?.Invoke(batch[^1]);
        SyncStrips();
    }

    public virtual void InsertArpeggio(Theory.Harmonies.Chord chord, ArpeggioPatternDefinition pattern, long noteDuration, float velocity = 0.8f, OctaveNudge nudge = OctaveNudge.None)
    {
        if (!Grid.NoteGrid.AllowsInsertAt(Grid.InsertCursorTick, noteDuration))
            return;

        EnsureActiveGroup();
        var notes = MelodyReceiverHelper.ExpandArpeggio(chord, pattern, Grid.InsertCursorTick, noteDuration, CurrentOctave, velocity, Grid.Pattern, nudge);
        // An empty expansion returns here, before anything is recorded, so no empty batch lands on
        // the undo stack.
        if (notes.Length == 0)
            return;

        var range = Grid.PlayableRange;
        var batch = new NoteEvent[notes.Length];

        Recorder.RunUndoRedo(() =>
        {
            for (int i = 0; i < notes.Length; i++)
            {
                var ev = notes[i];
                if (range.Low >= 0)
                {
                    int midi = Math.Clamp(ev.MidiNote, range.Low, range.High);
                    // Only the pitch is replaced; start, duration and velocity from the expansion
                    // are kept.
                    ev = ev with { Note = Note.FromMidi(midi) };
                }
                batch[i] = ev;
                AddNoteToCurrentGroup(ev);
                // Arpeggio notes always sound on insert, each with its own velocity and length,
                // unlike chords which honour playAudio.
                Grid.NoteGrid.MidiOutput?.NoteOn(Grid.NoteGrid.TrackId, Grid.InstrumentId, ev.MidiNote, ev.Velocity, Articulation.Sustain, ev.DurationTicks);
            }
        });

        Recorder.Record(new BatchAddCommand(batch));
        if (batch.Length > 0) NoteAdded?.Invoke(batch[^1]);
        SyncStrips();
    }

    public void PreviewInContext(Theory.Harmonies.Chord chord, long duration, ArpeggioPatternDefinition? arpeggioPattern = null, bool rootOnly = false)
    {
        MelodyReceiverHelper.PreviewInContext(chord, duration, Grid.Pattern, Grid.InsertCursorTick, Grid.NoteGrid.MidiOutput, Grid.NoteGrid.TrackId, Grid.InstrumentId, CurrentOctave, arpeggioPattern, rootOnly);
    }

    public void SkipDuration(long duration)
    {
        var pattern = Grid.Pattern;
        if (pattern == null) return;
        // Probing the last tick the skip would cover; with duration 480 from cursor 960 that is
        // tick 1439, so a skip that would run into blocked space is refused.
        long searchTick = Grid.InsertCursorTick + duration - 1;
        if (!Grid.NoteGrid.AllowsInsertAt(searchTick, 1)) return;

        pattern.TrailingRestTicks += duration;
        Grid.NoteGrid.InvalidateVisual();
    }

    public virtual void Undo()
    {
        if (Grid.Pattern == null) return;
        Recorder.Undo();
        SyncVmFromGridPattern();
        SyncStrips();
        RefreshAll();
    }

    // ── Protected helpers for subclasses ──

    protected void ApplyInstrumentRange(Track track)
    {
        Grid.InstrumentId = track.InstrumentId ?? "";
        Grid.TrackId = track.NativeTrackId;
        // Typed and inserted notes land in the track's octave, which the hint bar writes back.
        Grid.HintBar.Octave = track.Octave;
        var range = InstrumentRangeService.ComputePlayableRange(Capabilities, track.InstrumentId, track.Octave);
        // A null computed range falls back to the subclass default, which is (-1, -1) here and
        // disables clamping.
        Grid.PlayableRange = range is not null ? (range.Low, range.High) : GetDefaultPlayableRange(track);
    }

    /// <summary>
    /// Builds the editor header and also surfaces the editor's sound-design controls in
    /// <see cref="SoundDesignStrip"/> so the floating-panel bridge can re-host the exact
    /// same content — the 505 editor passes its full tone/filter/FX strip, the 808/909
    /// pass null (their curve + effects are already header toggles).
    /// </summary>
    protected Control BuildHeader(string toneLabel, StackPanel tonePanel)
    {
        // Toggles
        GuideToggle = EditorStripHelpers.BuildGuideToggle(Grid);
        var guideToggle = GuideToggle;
        var ripple = EditorStripHelpers.BuildRippleToggle(Grid);
        var velocityToggle = EditorStripHelpers.BuildVelocityLaneToggle(Grid);
        Grid.HintBar.OctaveChanged += (octave) =>
        {
            var track = CompositionService.CurrentTrack;
            // The track octave is written only when it differs, so ghost-note listeners are not
            // notified for a no-op change.
            if (track != null && track.Octave != octave)
            {
                track.Octave = octave;
                CompositionService.NotifyGhostNotesChanged();
            }
        };

        // Mode-aware header row (transport dock + instrument nav + sound/compose toggle + zoom).
        var parts = EditorStripHelpers.BuildHeaderRow(
            InstrumentPicker, _auditionLoopToggle, toneLabel, tonePanel,
            EffectsToggle, ripple, guideToggle, velocityToggle);
        parts.ComposeStrip.Children.Add(EditorStripHelpers.MakeToolbarSeparator());
        var ghostGroup = EditorStripHelpers.MakeToolbarGroup(_ghostSourceCombo);
        parts.ComposeStrip.Children.Add(ghostGroup);

        SoundDesignStrip = parts.SoundDesignStrip;

        // Compact host for the editor's sound-design controls (e.g. the drum preset
        // mini-rail) — assigned by subclasses in BuildSoundDesignStrip and not
        // reparented into compact mode, so keep it out of ResponsiveToolStrip's pool.
        // Vertically centered so a wide-and-short content (the mini-rail) isn't forced
        // square by VStretch.
        var autoHost = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        AutoControlsHost = autoHost;

        // Assemble: toolbar row
        var headerRow = new DockPanel();
        DockPanel.SetDock(AutoControlsHost, Dock.Right);
        headerRow.Children.Add(AutoControlsHost);
        headerRow.Children.Add(parts.ComposeStrip);

        return headerRow;
    }

    /// <summary>
    /// Called by subclass when track changes to apply instrument-specific range.
    /// </summary>
    protected virtual (int Low, int High) GetDefaultPlayableRange(Track track) => (-1, -1);

    /// <summary>
    /// Routes a live transport tick to the currently-sounding MIDI notes, published
    /// as a highlight overlay for hosts (the piano keyboard strip). Cheap lookup over
    /// the displayed pattern — only the few notes containing the tick light up.
    /// </summary>
    private void OnPlayheadTick(long tick)
    {
        if (OnPlayheadVisualize is null) return;

        var pattern = Grid.Pattern;
        // With no pattern, null is published so hosts clear any highlight.
        if (pattern == null) { OnPlayheadVisualize(null); return; }

        List<int>? midis = null;
        // A note sounds at tick when start <= tick < end; a note 0..480 is lit at 479 and not at
        // 480.
        foreach (var n in pattern.Events)
        {
            if (n.StartTick <= tick && tick < n.EndTick)
            {
                // The list is created only on the first hit, so a tick with no sounding notes
                // publishes null rather than an empty list.
                midis ??= [];
                midis.Add(n.MidiNote);
            }
        }
        OnPlayheadVisualize(midis);
    }

    protected void RaiseNoteAdded(NoteEvent note) => NoteAdded?.Invoke(note);

    protected virtual void OnPlayheadTickSet(long tick) { }
    protected virtual void OnTrackChanged() { }

    protected virtual void SubscribeExtra(IMessageBus bus) { }

    // ── Abstract methods that subclasses must implement ──

    protected abstract void AddNoteToCurrentGroup(NoteEvent note);
    protected abstract void ApplyTrackData(Track track, SectionRegion section, EditorContext context);
    protected abstract void EnsureActiveGroup();
    protected abstract void OnInstrumentAssigned(Track track);
    protected abstract void OnNoteModifiedInGrid(NoteEvent oldNote, NoteEvent newNote);
    protected abstract void OnNoteRemovedFromGrid(NoteEvent note);
    /// <summary>
    /// During a grid-driven edit the grid already holds the change, so only a redraw is needed;
    /// otherwise the pattern is rebuilt from subclass state.
    /// </summary>
    protected void SyncGridPattern() { if (IsGridDrivenEdit) Grid.RefreshAll(); else RebuildGridPattern(); }
    protected abstract void RebuildGridPattern();
    protected virtual void SyncVmFromGridPattern() { }
    protected abstract void SyncStrips();
    protected abstract void UpdateSnapLabel();

    // ── Ghost notes (from harmonic neighbors in the progression) ──

    private void ApplyGhostNotes(IReadOnlyList<NoteEvent>? ghostNotes)
        => Grid.NoteGrid.GhostNotes = ghostNotes is { Count: > 0 } ? ghostNotes : null;
}
