/*
 * Provides the bowed-strings editor on top of the melodic editor base, keeping a stroke-based view
 * model in step with a flat note grid. RebuildGridPattern merges the notes of every stroke into
 * the grid's pattern. SyncVmFromGridPattern and the note hooks carry grid edits back into the view
 * model's strokes. SyncStrips then pushes the view model's current pattern and selected stroke to
 * the articulation strip, the dynamics strip and the neck view. Strip events go to the view model,
 * and the tone-color buttons are re-highlighted after picks, presets, instrument assignment and
 * track changes.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Instruments.Shared.ComposeTools;
using Tortarix.UI.Instruments.Shared.DynamicStrip;
using Tortarix.Audio;
using Tortarix.Catalog.Patterns;
using Tortarix.Core.Instruments;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Tortarix.UI.Instruments.Strings;

/// <summary>
/// Editor for bowed-string tracks. Adds bow-specific strips on top of
/// <see cref="MelodicEditorBase"/>: the <see cref="BowArticulationStrip"/>,
/// a dynamics strip, a fingering preview, a tone-color picker and a bowing preset picker.
/// </summary>
internal sealed class StringsEditor : MelodicEditorBase
{
    private readonly BowArticulationStrip _articulationStrip = new();
    /// <summary>
    /// Its segments are built one per stroke in stroke order, so a segment index reported by this
    /// strip is used directly as a stroke index.
    /// </summary>
    private readonly Tortarix.UI.Instruments.Shared.DynamicStrip.DynamicStrip _dynamicStrip;
    private readonly StringNeckView _neckView = new();

    private readonly StackPanel _soundDesignContent;

    private readonly StringsEditorViewModel _vm;

    public StringsEditor(
        ProjectService projectService,
        CompositionService compositionService,
        TransportService transport,
        IMidiOutput? midiOutput,
        Tortarix.Catalog.Patterns.PatternStore patternStore,
        IInstrumentLibrary? instrumentLibrary,
        IInstrumentCapabilities? capabilities,
        IInstrumentLoader? instrumentLoader,
        EditorServices editorServices)
        : base(projectService, compositionService, transport, midiOutput,
               patternStore, instrumentLibrary, capabilities, instrumentLoader, editorServices)
    {
        // The view model owns the strokes; every strip and callback below reads or changes state
        // through it.
        _vm = new StringsEditorViewModel(projectService, compositionService, patternStore, editorServices.ChordStrip);
        // The scale is copied once here, and nothing in this class updates it afterwards.
        _articulationStrip.Scale = Grid.Viewport.Scale;

        // ── Articulation strip ──
        _articulationStrip.TransitionCycleRequested += OnTransitionCycleRequested;
        _articulationStrip.EffectCycleRequested += OnEffectCycleRequested;

        _dynamicStrip = new Tortarix.UI.Instruments.Shared.DynamicStrip.DynamicStrip { Margin = new Thickness(0) };
        _dynamicStrip.DynamicsChanged += OnDynamicsChanged;

        _soundDesignContent = new StackPanel
        {
            Spacing = 2
        };
        _soundDesignContent.Children.Add(EditorStripHelpers.StripLabel("Articulation"));
        _soundDesignContent.Children.Add(_articulationStrip);
        _soundDesignContent.Children.Add(EditorStripHelpers.StripLabel("Dynamics"));
        _soundDesignContent.Children.Add(_dynamicStrip);

        var fingeringSection = new CollapsibleSection("Fingering — playback preview of finger positions", _neckView, defaultExpanded: true);
        _soundDesignContent.Children.Add(fingeringSection);

        // ── Tone-color + bowing preset pickers ──
        var (toneColorSel, toneColorBtns) = EditorStripHelpers.BuildModeButtons(
            ToneColors.Select(t => t.Mode).ToArray(),
            m => ToneColors.First(t => t.Mode == m).Label,
            m => { _vm.SetToneColor(m); UpdateToneColorButtons(); },
            m => ToneColors.First(t => t.Mode == m).Description);
        // Kept so that UpdateToneColorButtons can restyle the same button instances that
        // BuildModeButtons created.
        _toneColorButtons = toneColorBtns;

        // Applying a preset changes the view model. SyncStrips then rebuilds the grid and the
        // strips from it, and the buttons are re-highlighted from the pattern's tone color. The
        // focus callback hands keyboard focus back to the editor after a pick.
        var toneColorCombo = EditorStripHelpers.BuildPresetPicker(
            patternStore.LoadStringBowingPresets(),
            p => p.Name,
            p => { _vm.ApplyBowingPreset(p); SyncStrips(); UpdateToneColorButtons(); },
            () => Focus(),
            placeholder: "Bowing…");

        // ── Wire up the shared header ──
        var headerRow = BuildHeader("Technique:", toneColorSel);
        DockPanel.SetDock(headerRow, Dock.Top);
        Children.Add(headerRow);
        SoundDesignStrip.Children.Add(EditorStripHelpers.MakeToolbarSeparator());
        SoundDesignStrip.Children.Add(toneColorCombo);

        // ── Compose tools ──
        ComposeToolsPanel = new ComposeToolStrip();

        // ── Snap label under the grid ──
        DockPanel.SetDock(SnapLabel, Dock.Bottom);
        // The header and the snap label are docked before the grid is added, and the grid itself
        // gets no dock setting.
        Children.Add(SnapLabel);
        Children.Add(Grid);

        // During playback, the notes reported as active are forwarded to the neck view for the
        // fingering preview.
        OnPlayheadVisualize = active => _neckView.SetActiveNotes(active);
    }

    protected override TrackType EditorTrackType => TrackType.BowedStrings;

    internal StringsEditorViewModel ViewModel => _vm;

    internal override Control ComposeToolsPanel { get; }
    internal override Control SoundDesignContent => _soundDesignContent;

    /// <summary>
    /// Button order follows ToneColors, and ToneColorModes is derived from that same array, so both
    /// arrays line up index for index.
    /// </summary>
    private readonly Button[] _toneColorButtons;
    /// <summary>The strings pattern the grid's flat copy was built from.</summary>
    private Tortarix.Sequencer.BowedStrings.BowedStringsPattern? _gridSource;

    // ── Abstract method overrides ──────────────────────────────────────

    protected override void RebuildGridPattern()
    {
        var bpat = _vm.CurrentPattern;
        // The comparison is made before _gridSource is overwritten, so it tells whether the grid
        // last showed this same strings pattern.
        bool sameSource = ReferenceEquals(_gridSource, bpat);
        _gridSource = bpat;
        if (bpat == null)
        {
            Grid.Pattern = null;
            return;
        }

        // The grid only knows flat notes, so every stroke's notes are merged into a single
        // pattern. Stroke boundaries are kept in the VM alone, and SyncVmFromGridPattern maps the
        // notes back. The same strings pattern refills the grid's flat copy, since the undo
        // history keeps the pattern each edit changed.
        var pattern = sameSource && Grid.Pattern is { } shown ? shown : new Tortarix.Sequencer.Model.Pattern(bpat.Name, bpat.LengthTicks);
        // Clearing the events and properties lets a reused copy be refilled from scratch.
        // LengthTicks is reassigned because a reused copy may still hold the old length. For
        // example, strokes with 3 and 2 notes produce one grid pattern of 5 notes.
        pattern.Clear();
        pattern.Properties.Clear();
        pattern.LengthTicks = bpat.LengthTicks;
        foreach (var st in bpat.Strokes)
            foreach (var n in st.Notes)
                pattern.AddNote(n);

        Grid.Pattern = pattern;
        // The selection is cleared on every rebuild, even when the same grid pattern object is
        // reused.
        Grid.NoteGrid.Interaction.ClearSelection();
        Grid.CurrentKey = CompositionService.Key;
        Grid.RefreshAll();
    }

    protected override void SyncStrips()
    {
        // The grid is synced first, and then each strip reads the view model's current pattern.
        SyncGridPattern();

        _articulationStrip.Pattern = _vm.CurrentPattern;
        _articulationStrip.SelectedStrokeIndex = _vm.SelectedStrokeIndex;
        _articulationStrip.InvalidateVisual();
        // Segments are rebuilt from the strokes on every sync, and the selected segment is the
        // selected stroke index, because the two lists share indices.
        _dynamicStrip.VM.Segments = BuildDynamicSegments(_vm.CurrentPattern);
        _dynamicStrip.VM.PatternLengthTicks = _vm.PatternLengthTicks;
        _dynamicStrip.VM.SelectedSegmentIndex = _vm.SelectedStrokeIndex;
        _neckView.Pattern = _vm.CurrentPattern;
    }

    /// <summary>
    /// Produces one segment per stroke, including strokes without notes, which get HasNotes false.
    /// A null pattern yields an empty list. For example, strokes 0–480 with notes and 480–960
    /// without give segments (0, 0, 480, …, true) and (1, 480, 960, …, false).
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<DynamicSegment> BuildDynamicSegments(Tortarix.Sequencer.BowedStrings.BowedStringsPattern? pattern)
    {
        if (pattern == null) return System.Array.Empty<DynamicSegment>();
        var list = new System.Collections.Generic.List<DynamicSegment>(pattern.Strokes.Count);
        for (int i = 0; i < pattern.Strokes.Count; i++)
        {
            var s = pattern.Strokes[i];
            list.Add(new DynamicSegment(i, s.StartTick, s.EndTick, s.Dynamics, HasNotes: s.Notes.Count > 0));
        }
        return list;
    }

    protected override void SyncVmFromGridPattern()
    {
        var gridPat = Grid.Pattern;
        if (gridPat == null) return;

        var bpat = _vm.CurrentPattern;
        if (bpat == null) return;

        // Build a set of all currently-visible notes for fast lookup
        var visibleEvents = new HashSet<NoteEvent>(gridPat.Events);

        // Collect all notes currently in VM strokes
        var vmNotes = new List<NoteEvent>();
        // This snapshot is taken before any removal, so calling RemoveNote does not change the
        // list being iterated.
        foreach (var st in bpat.Strokes)
            vmNotes.AddRange(st.Notes);

        // Remove notes that are no longer in the grid (deleted notes)
        foreach (var note in vmNotes)
        {
            if (!visibleEvents.Contains(note))
                _vm.RemoveNote(note);
        }

        // Add notes that are new in the grid
        var vm_note_set = new HashSet<NoteEvent>(vmNotes);
        foreach (var note in gridPat.Events)
        {
            if (!vm_note_set.Contains(note))
            {
                // EnsureActiveGroup runs before each added note, so a new note goes into the
                // selected stroke, or into a fresh stroke at the insert cursor when none is valid.
                EnsureActiveGroup();
                _vm.AddNoteToStroke(note);
            }
        }
    }

    protected override void UpdateSnapLabel() =>
        SnapLabel.Text = EditorStripHelpers.FormatSnapLabel(_vm.SnapTicks, Grid.DrawDuration);

    protected override void ApplyTrackData(Track track, SectionRegion section, EditorContext context)
    {
        // The view model loads the track, section and pattern; the log line only reports the
        // grid's instrument and track ids.
        _vm.Apply(track, section, context.Pattern);
        Tortarix.Core.Logger.Debug($"[StringsEditor] TrackChanged — InstrumentId='{Grid.InstrumentId}', TrackId={Grid.TrackId}");
    }

    /// <summary>
    /// Rebuild tone-color button highlights from the current bowed-strings pattern.
    /// </summary>
    private void UpdateToneColorButtons()
    {
        var pat = _vm.CurrentPattern;
        // With no pattern loaded, the Arco button is highlighted.
        var current = pat?.ToneColor ?? BowToneColor.Arco;
        EditorStripHelpers.UpdateModeButtons(_toneColorButtons, ToneColorModes, current,
            m => ToneColorArticulation(m), CompositionService.CurrentTrack, Capabilities);
    }

    /// <summary>
    /// Notify the strip that a compose operation was applied externally
    /// (e.g. via the shared fill dialog). Refreshes the grid and strip.
    /// </summary>
    internal void NotifyCompingApplied()
    {
        SyncStrips();
        UpdateToneColorButtons();
    }

    /// <summary>
    /// Tone-color picker entry list shared between BuildModeButtons and
    /// UpdateToneColorButtons.
    /// </summary>
    private static readonly (BowToneColor Mode, string Label, string Description)[] ToneColors =
    [
        (BowToneColor.Arco,     "Arco",     "Normal bowing — smooth, sustained tone"),
        (BowToneColor.SulPonticello,  "Sul Pont.","Bow near the bridge — glassy, harmonic-rich tone"),
        (BowToneColor.SulTasto, "Sul Tasto","Bow over the fingerboard — soft, mellow tone"),
        (BowToneColor.Tremolo,  "Tremolo",  "Rapid repeated bowing — shimmering, dramatic effect"),
        (BowToneColor.Pizzicato,"Pizz.",    "Pluck the string — short, percussive tone"),
        (BowToneColor.Harmonics, "Harm.",    "Touch the string lightly — pure, bell-like overtone"),
        (BowToneColor.ColLegno, "Col Legno","Strike with the wood of the bow — dry, percussive tap"),
    ];

    private static readonly BowToneColor[] ToneColorModes =
        ToneColors.Select(t => t.Mode).ToArray();

    // ── Playhead callback ──────────────────────────────────────────────

    protected override void OnPlayheadTickSet(long tick)
    {
        // The playhead tick is stored in both the view model and the neck view.
        _vm.PlayheadTick = tick;
        _neckView.PlayheadTick = tick;
    }

    // ── Note-level hooks ────────────────────────────────────────────────

    protected override void AddNoteToCurrentGroup(NoteEvent note)
    {
        _vm.AddNoteToStroke(note);
    }

    protected override void OnNoteModifiedInGrid(NoteEvent oldNote, NoteEvent newNote)
    {
        _vm.UpdateNote(oldNote, newNote);
    }

    protected override void OnNoteRemovedFromGrid(NoteEvent note)
    {
        _vm.RemoveNote(note);
    }

    protected override void EnsureActiveGroup()
    {
        // A new stroke is created when nothing valid is selected. For example, an index of -1, or
        // an index of 3 when only 3 strokes exist, falls outside the range 0–2.
        if (_vm.SelectedStrokeIndex < 0 ||
            _vm.CurrentPattern == null ||
            _vm.SelectedStrokeIndex >= _vm.CurrentPattern.Strokes.Count)
        {
            _vm.AddStroke(Grid.InsertCursorTick);
        }
    }

    protected override void OnInstrumentAssigned(Track track)
    {
        // The instrument's range is applied before the buttons are re-highlighted for the new
        // track's capabilities.
        ApplyInstrumentRange(track);
        UpdateToneColorButtons();
    }

    protected override void OnTrackChanged()
    {
        UpdateToneColorButtons();
    }

    public override void RefreshAll()
    {
        // The base refresh runs first, then the two custom-drawn views are invalidated so they
        // repaint.
        base.RefreshAll();
        _articulationStrip.InvalidateVisual();
        _neckView.InvalidateVisual();
    }

    /// <summary>
    /// Map tone-color mode to a MIDI articulation.
    /// Used by <see cref="EditorStripHelpers.UpdateModeButtons"/>.
    /// </summary>
    private static Articulation ToneColorArticulation(BowToneColor color) => color switch
    {
        BowToneColor.Arco     => Articulation.Sustain,
        BowToneColor.SulPonticello  => Articulation.SulPonticello,
        BowToneColor.SulTasto => Articulation.SulTasto,
        BowToneColor.Tremolo  => Articulation.Tremolo,
        BowToneColor.Pizzicato => Articulation.Pizzicato,
        BowToneColor.Harmonics => Articulation.Harmonic,
        BowToneColor.ColLegno => Articulation.ColLegno,
        _ => Articulation.Sustain,
    };

    private void OnTransitionCycleRequested(int strokeIndex, int transIndex)
    {
        // The strip reports the stroke and transition indices. After the view model cycles the
        // value, SyncStrips refreshes the grid and every strip.
        _vm.CycleTransition(strokeIndex, transIndex);
        SyncStrips();
    }

    private void OnEffectCycleRequested(int strokeIndex, int noteIndex)
    {
        _vm.CycleNoteEffect(strokeIndex, noteIndex);
        SyncStrips();
    }

    private void OnDynamicsChanged(int segmentIndex, DynamicLevel start, DynamicLevel end)
        => _vm.SetStrokeDynamics(segmentIndex, start, end);
}
