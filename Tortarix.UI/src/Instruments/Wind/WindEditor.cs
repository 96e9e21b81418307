using Avalonia.Controls;
using Tortarix.Audio;
using Tortarix.Catalog.Patterns;
using Tortarix.Core.Instruments;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Instruments.Shared.ComposeTools;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.Wind;

/// <summary>
/// Editor for wind tracks. The section's <see cref="WindPattern"/> is a run of phrases; the grid
/// shows all their notes as one pattern and maps each edit back to its phrase. A drawn note joins
/// the selected phrase (selecting a note selects its phrase; clearing the selection with Esc lets
/// the next note open a new phrase). The sound-design drawer holds the
/// <see cref="WindArticulationStrip"/> (a click steps the transition between two notes) and the
/// <see cref="PitchBendLane"/>, both on the grid's tick scale; the header picks the tone.
/// </summary>
internal sealed class WindEditor : MelodicEditorBase
{
    private static readonly (ToneMode Mode, string Label, string Description)[] ToneModes =
    [
        (ToneMode.Full, "Full", "The instrument's own voice"),
        (ToneMode.Subtone, "Subtone", "Quiet and breathy"),
        (ToneMode.Muted, "Muted", "Muted tone"),
        (ToneMode.Flutter, "Flutter", "Flutter-tongued: a rolled, rapid oscillation"),
    ];

    private static readonly WindArticulationType[] TransitionCycle = Enum.GetValues<WindArticulationType>();

    private readonly WindArticulationStrip _articulationStrip = new();
    private readonly PitchBendLane _bendLane = new();
    private readonly StackPanel _soundDesignContent;
    private readonly Button[] _toneButtons;
    private Track? _track;
    private WindPattern? _pattern;
    /// <summary>The wind pattern the grid's flat copy was built from; edits map back only onto it.</summary>
    private WindPattern? _gridSource;
    private int _selectedPhraseIndex = -1;
    private bool _rebuilding;

    public WindEditor(
        ProjectService projectService,
        CompositionService compositionService,
        TransportService transport,
        IMidiOutput midiOutput,
        PatternStore patternStore,
        IInstrumentLibrary instrumentLibrary,
        IInstrumentCapabilities capabilities,
        IInstrumentLoader instrumentLoader,
        EditorServices editorServices)
        : base(projectService, compositionService, transport, midiOutput,
               patternStore, instrumentLibrary, capabilities, instrumentLoader, editorServices)
    {
        // Both lanes take the grid viewport's scale, so their marks follow its scroll and zoom.
        _articulationStrip.Scale = Grid.Viewport.Scale;
        _bendLane.Scale = Grid.Viewport.Scale;
        _articulationStrip.TransitionCycleRequested += OnTransitionCycleRequested;
        _bendLane.BendChanged += ContentChanged;

        _soundDesignContent = new StackPanel { Spacing = 2 };
        _soundDesignContent.Children.Add(EditorStripHelpers.StripLabel("Articulation"));
        _soundDesignContent.Children.Add(_articulationStrip);
        _soundDesignContent.Children.Add(EditorStripHelpers.StripLabel("Pitch bend"));
        _soundDesignContent.Children.Add(_bendLane);

        var (tonePanel, toneButtons) = EditorStripHelpers.BuildModeButtons(
            ToneModes.Select(t => t.Mode).ToArray(),
            m => ToneModes.First(t => t.Mode == m).Label,
            SetToneMode,
            m => ToneModes.First(t => t.Mode == m).Description);
        _toneButtons = toneButtons;

        var headerRow = BuildHeader("Tone:", tonePanel);
        DockPanel.SetDock(headerRow, Dock.Top);
        Children.Add(headerRow);
        ComposeToolsPanel = new ComposeToolStrip();
        DockPanel.SetDock(SnapLabel, Dock.Bottom);
        // Docked children first; the grid fills what the header and the snap label leave.
        Children.Add(SnapLabel);
        Children.Add(Grid);

        Grid.NoteGrid.Interaction.SelectionChanged += OnSelectionChanged;
    }

    protected override TrackType EditorTrackType => TrackType.Wind;

    internal override Control ComposeToolsPanel { get; }
    internal override Control SoundDesignContent => _soundDesignContent;

    /// <summary>The section's wind pattern; null until a wind track is selected.</summary>
    internal WindPattern? WindPattern => _pattern;

    internal WindArticulationStrip ArticulationStrip => _articulationStrip;
    internal PitchBendLane BendLane => _bendLane;

    public override void RefreshAll()
    {
        // Edits that reach the grid's copy without a note event (generated lines, undo) are
        // mapped back to the phrases before redrawing.
        SyncVmFromGridPattern();
        base.RefreshAll();
        _articulationStrip.InvalidateVisual();
        _bendLane.InvalidateVisual();
    }

    protected override void ApplyTrackData(Track track, SectionRegion section, EditorContext context)
    {
        _track = track;
        // A section the track has nothing in yet gets its wind pattern placed, so the first note
        // has somewhere to go.
        _pattern = context.Pattern as WindPattern
                   ?? CompositionService.ResolveForEditing(section, track).GetAwaiter().GetResult() as WindPattern;
        _selectedPhraseIndex = -1;
        Grid.NoteGrid.SectionRole = section?.Role;
        Grid.TrackId = track.NativeTrackId;
        Grid.InstrumentId = track.InstrumentId ?? "";
        Grid.PlayheadTick = -1;
        Grid.Viewport.ScrollX = 0;
    }

    protected override void RebuildGridPattern()
    {
        bool sameSource = ReferenceEquals(_gridSource, _pattern);
        _gridSource = _pattern;
        if (_pattern is null)
        {
            Grid.Pattern = null;
            return;
        }

        // The grid edits flat notes: every phrase's notes go into one pattern, and the phrase
        // boundaries stay in the wind pattern alone. The same wind pattern refills the grid's
        // flat copy, since the undo history keeps the pattern each edit changed.
        var flat = sameSource && Grid.Pattern is { } shown ? shown : new Pattern(_pattern.Name, _pattern.LengthTicks);
        flat.Clear();
        flat.Properties.Clear();
        flat.LengthTicks = _pattern.LengthTicks;
        foreach (var phrase in _pattern.Phrases)
            foreach (var note in phrase.Notes)
                flat.AddNote(note);
        // The rebuild clears the grid's selection; the notes that are still there stay
        // selected (a note just drawn keeps its resize drag), and the phrase selection stays.
        var selection = Grid.NoteGrid.Interaction.Selection;
        var kept = selection.SelectedNotes.Where(flat.Events.Contains).ToList();
        _rebuilding = true;
        Grid.Pattern = flat;
        Grid.NoteGrid.Interaction.ClearSelection();
        if (kept.Count == 1) selection.SetSingleSelection(kept[0]);
        else if (kept.Count > 1) selection.SelectNotes(kept);
        _rebuilding = false;
        Grid.CurrentKey = CompositionService.Key;
        Grid.RefreshAll();
    }

    protected override void SyncStrips()
    {
        SyncGridPattern();
        _articulationStrip.Pattern = _pattern;
        _articulationStrip.SelectedPhraseIndex = _selectedPhraseIndex;
        _articulationStrip.InvalidateVisual();
        _bendLane.Pattern = _pattern;
        _bendLane.InvalidateVisual();
    }

    protected override void SyncVmFromGridPattern()
    {
        if (Grid.Pattern is not { } flat || _pattern is null || !ReferenceEquals(_gridSource, _pattern)) return;

        var shown = new HashSet<NoteEvent>(flat.Events);
        var inPhrases = _pattern.Phrases.SelectMany(p => p.Notes).ToList();
        foreach (var note in inPhrases.Where(n => !shown.Contains(n)))
            OnNoteRemovedFromGrid(note);
        var known = new HashSet<NoteEvent>(inPhrases);
        foreach (var note in flat.Events.Where(n => !known.Contains(n)).ToList())
        {
            EnsureActiveGroup();
            AddNoteToCurrentGroup(note);
        }
    }

    protected override void UpdateSnapLabel() =>
        SnapLabel.Text = EditorStripHelpers.FormatSnapLabel(Math.Min(Grid.DrawDuration, SequencerClock.QuarterNote), Grid.DrawDuration);

    protected override void EnsureActiveGroup()
    {
        if (_pattern is null || (_selectedPhraseIndex >= 0 && _selectedPhraseIndex < _pattern.Phrases.Count)) return;
        _pattern.Phrases.Add(new WindPhrase { StartTick = Grid.InsertCursorTick });
        _selectedPhraseIndex = _pattern.Phrases.Count - 1;
    }

    /// <summary>The note goes into the selected phrase in time order; the phrase starts at its first note.</summary>
    protected override void AddNoteToCurrentGroup(NoteEvent note)
    {
        if (_pattern is null || _selectedPhraseIndex < 0 || _selectedPhraseIndex >= _pattern.Phrases.Count) return;
        // A redraw in between may already have mapped the grid's new note into a phrase.
        if (Find(note).Phrase is not null) return;
        var phrase = _pattern.Phrases[_selectedPhraseIndex];
        phrase.InsertNote(phrase.Notes.Count(n => n.StartTick <= note.StartTick), note);
        phrase.StartTick = phrase.Notes[0].StartTick;
        _pattern.LengthTicks = Math.Max(_pattern.LengthTicks, Math.Max(note.EndTick, Grid.Pattern?.LengthTicks ?? 0));
        SortPhrases(phrase);
        ContentChanged();
    }

    protected override void OnNoteModifiedInGrid(NoteEvent oldNote, NoteEvent newNote)
    {
        if (Find(oldNote) is not ({ } phrase, _)) return;
        phrase.ReplaceNote(oldNote, newNote);
        phrase.StartTick = phrase.Notes.Min(n => n.StartTick);
        SortPhrases(phrase);
        ContentChanged();
    }

    /// <summary>The note leaves its phrase; a phrase left without notes goes too.</summary>
    protected override void OnNoteRemovedFromGrid(NoteEvent note)
    {
        if (_pattern is null || Find(note) is not ({ } phrase, var index)) return;
        phrase.RemoveNote(index);
        if (phrase.Notes.Count == 0)
        {
            int phraseIndex = _pattern.Phrases.IndexOf(phrase);
            _pattern.Phrases.RemoveAt(phraseIndex);
            if (_selectedPhraseIndex == phraseIndex) _selectedPhraseIndex = -1;
            else if (_selectedPhraseIndex > phraseIndex) _selectedPhraseIndex--;
        }
        ContentChanged();
    }

    protected override void OnInstrumentAssigned(Track track)
    {
        ApplyInstrumentRange(track);
        UpdateToneButtons();
    }

    protected override void OnTrackChanged() => UpdateToneButtons();

    private (WindPhrase? Phrase, int Index) Find(NoteEvent note)
    {
        foreach (var phrase in _pattern?.Phrases ?? [])
        {
            for (int i = 0; i < phrase.Notes.Count; i++)
            {
                if (phrase.Notes[i].Equals(note)) return (phrase, i);
            }
        }
        return (null, -1);
    }

    /// <summary>Keeps the phrases in time order, the selection following the phrase it was on.</summary>
    private void SortPhrases(WindPhrase selected)
    {
        if (_pattern is null) return;
        var ordered = _pattern.Phrases.OrderBy(p => p.StartTick).ToList();
        _pattern.Phrases.Clear();
        _pattern.Phrases.AddRange(ordered);
        _selectedPhraseIndex = ordered.IndexOf(selected);
    }

    private void OnSelectionChanged()
    {
        if (_rebuilding) return;
        var interaction = Grid.NoteGrid.Interaction;
        var note = interaction.SelectedNote ?? interaction.SelectedNotes.FirstOrDefault();
        if (interaction.SelectedNote is null && interaction.SelectedNotes.Count == 0)
            _selectedPhraseIndex = -1;
        // A note that is in no phrase yet (one being drawn) leaves the phrase selection as it is.
        else if (Find(note) is ({ } phrase, _))
            _selectedPhraseIndex = _pattern!.Phrases.IndexOf(phrase);
        _articulationStrip.SelectedPhraseIndex = _selectedPhraseIndex;
        _articulationStrip.InvalidateVisual();
    }

    private void OnTransitionCycleRequested(int phraseIndex, int transitionIndex)
    {
        if (_pattern is null || phraseIndex < 0 || phraseIndex >= _pattern.Phrases.Count) return;
        var phrase = _pattern.Phrases[phraseIndex];
        if (transitionIndex < 0 || transitionIndex >= phrase.Transitions.Count) return;
        var next = TransitionCycle[(Array.IndexOf(TransitionCycle, phrase.Transitions[transitionIndex]) + 1) % TransitionCycle.Length];
        phrase.SetTransition(transitionIndex, next);
        _selectedPhraseIndex = phraseIndex;
        SyncStrips();
        ContentChanged();
    }

    private void SetToneMode(ToneMode mode)
    {
        if (_pattern is null) return;
        _pattern.ToneMode = mode;
        UpdateToneButtons();
        ContentChanged();
    }

    private void UpdateToneButtons() =>
        EditorStripHelpers.UpdateModeButtons(_toneButtons, ToneModes.Select(t => t.Mode).ToArray(), _pattern?.ToneMode ?? ToneMode.Full);

    private void ContentChanged()
    {
        if (_track is { IsReadOnly: false } track) CompositionService.NotifyTrackContentChanged(track);
    }
}
