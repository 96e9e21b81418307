using System.Collections.Immutable;
using Tortarix.Catalog.Patterns;
using Tortarix.Generative.Strings;
using Tortarix.Projects;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Studio.Projects;
using WindCurve = Tortarix.Sequencer.Wind.DynamicCurve;

namespace Tortarix.UI.Instruments.Strings;

/// <summary>
/// The bowed-strings section being edited: its strokes (each a run of notes on one bow), the
/// transitions and effects inside them, each stroke's dynamics and the section's tone colour.
/// Every change is announced as track content, so playback picks it up.
/// </summary>
internal sealed class StringsEditorViewModel : ViewModelBase
{
    private readonly ProjectService _projectService;
    private readonly CompositionService _compositionService;
    private readonly HarmonicChordStripService _chordStrip;
    private BowedStringsPattern? _currentPattern;
    private int _selectedStrokeIndex = -1;
    private long _patternLengthTicks;
    private long _snapTicks = Tortarix.Sequencer.SequencerClock.QuarterNote;
    private long _playheadTick = -1;
    private Track? _track;

    public StringsEditorViewModel(
        ProjectService projectService,
        CompositionService compositionService,
        PatternStore patternStore,
        HarmonicChordStripService chordStrip)
    {
        _projectService = projectService;
        _compositionService = compositionService;
        _chordStrip = chordStrip;
    }

    public BowedStringsPattern? CurrentPattern { get => _currentPattern; private set => Set(ref _currentPattern, value); }

    /// <summary>The stroke new notes join; -1 when none is selected.</summary>
    public int SelectedStrokeIndex { get => _selectedStrokeIndex; set => Set(ref _selectedStrokeIndex, value); }

    public long PatternLengthTicks { get => _patternLengthTicks; private set => Set(ref _patternLengthTicks, value); }
    public long SnapTicks { get => _snapTicks; set => Set(ref _snapTicks, value); }
    public long PlayheadTick { get => _playheadTick; set => Set(ref _playheadTick, value); }

    public void Apply(Track track, SectionRegion section, ITrackPattern? pattern)
    {
        _track = track;
        CurrentPattern = pattern as BowedStringsPattern;
        PatternLengthTicks = CurrentPattern?.LengthTicks ?? section.LengthTicks;
        // Stroke indexes belong to the previous section.
        SelectedStrokeIndex = -1;
    }

    /// <summary>Starts a stroke at <paramref name="tick"/>, bowed the other way from the one before it, and selects it.</summary>
    public void AddStroke(long tick)
    {
        if (CurrentPattern is not { } pattern) return;
        var index = pattern.Strokes.Count(s => s.StartTick <= tick);
        var previous = index > 0 ? pattern.Strokes[index - 1].Direction : BowDirection.UpBow;
        pattern.Strokes.Insert(index, new BowStroke
        {
            StartTick = tick,
            Direction = previous == BowDirection.DownBow ? BowDirection.UpBow : BowDirection.DownBow,
        });
        SelectedStrokeIndex = index;
        Changed();
    }

    /// <summary>Adds the note to the selected stroke in time order, opening a stroke at the note when none is selected.</summary>
    public void AddNoteToStroke(NoteEvent note)
    {
        if (CurrentPattern is not { } pattern) return;
        if (SelectedStrokeIndex < 0 || SelectedStrokeIndex >= pattern.Strokes.Count)
            AddStroke(note.StartTick);
        var stroke = pattern.Strokes[SelectedStrokeIndex];
        stroke.InsertNote(stroke.Notes.Count(n => n.StartTick <= note.StartTick), note);
        stroke.StartTick = Math.Min(stroke.StartTick, note.StartTick);
        Changed();
    }

    public void UpdateNote(NoteEvent oldNote, NoteEvent newNote)
    {
        if (Find(oldNote) is not ({ } stroke, _)) return;
        stroke.ReplaceNote(oldNote, newNote);
        stroke.StartTick = Math.Min(stroke.StartTick, newNote.StartTick);
        Changed();
    }

    /// <summary>Removes the note; a stroke left without notes goes too.</summary>
    public void RemoveNote(NoteEvent note)
    {
        if (CurrentPattern is not { } pattern || Find(note) is not ({ } stroke, var index)) return;
        stroke.RemoveNote(index);
        if (stroke.Notes.Count == 0)
        {
            var strokeIndex = pattern.Strokes.IndexOf(stroke);
            pattern.Strokes.RemoveAt(strokeIndex);
            if (SelectedStrokeIndex == strokeIndex) SelectedStrokeIndex = -1;
            else if (SelectedStrokeIndex > strokeIndex) SelectedStrokeIndex--;
        }
        Changed();
    }

    /// <summary>Steps the bowing between two notes of a stroke to the next style.</summary>
    public void CycleTransition(int strokeIndex, int transitionIndex)
    {
        if (Stroke(strokeIndex) is not { } stroke || transitionIndex < 0 || transitionIndex >= stroke.Transitions.Count) return;
        stroke.SetTransition(transitionIndex, Next(stroke.Transitions[transitionIndex]));
        Changed();
    }

    /// <summary>Steps a note's effect: none, vibrato, glissando, none.</summary>
    public void CycleNoteEffect(int strokeIndex, int noteIndex)
    {
        if (Stroke(strokeIndex) is not { } stroke || noteIndex < 0 || noteIndex >= stroke.Effects.Count) return;
        stroke.SetEffect(noteIndex, Next(stroke.Effects[noteIndex]));
        Changed();
    }

    public void SetStrokeDynamics(int strokeIndex, DynamicLevel start, DynamicLevel end)
    {
        if (Stroke(strokeIndex) is not { } stroke) return;
        stroke.Dynamics.Start = start;
        stroke.Dynamics.End = end;
        Changed();
    }

    public void SetToneColor(BowToneColor color)
    {
        if (CurrentPattern is not { } pattern) return;
        pattern.ToneColor = color;
        Changed();
    }

    /// <summary>
    /// Rebuilds the section's strokes from the preset over the section's chords: its rhythm,
    /// degrees, velocities, bowing, dynamics and tone.
    /// </summary>
    public void ApplyBowingPreset(StringBowingPresetDefinition preset)
    {
        if (CurrentPattern is not { } pattern) return;
        var generated = StringCompingGenerator.Generate(_chordStrip.SectionProgression, new StringCompingPreset
        {
            Bowing = preset.Bowing,
            Degrees = preset.Degrees,
            Rhythm = preset.Rhythm,
            Velocities = preset.Velocities,
            ToneMode = preset.ToneMode,
            DynamicStart = preset.DynamicStart ?? DynamicLevel.MF,
            DynamicEnd = preset.DynamicEnd ?? DynamicLevel.MF,
            // Linear, EaseIn and EaseOut are the envelope's Linear, Exponential and Logarithmic.
            DynamicCurve = (WindCurve)(preset.DynamicCurve ?? DynamicCurve.Linear),
        }, PatternLengthTicks, _projectService.Project.Key);
        pattern.Strokes.Clear();
        pattern.Strokes.AddRange(generated.Strokes);
        pattern.ToneColor = generated.ToneColor;
        SelectedStrokeIndex = -1;
        Changed();
    }

    private BowStroke? Stroke(int index) =>
        CurrentPattern is { } pattern && index >= 0 && index < pattern.Strokes.Count ? pattern.Strokes[index] : null;

    private (BowStroke? Stroke, int Index) Find(NoteEvent note)
    {
        foreach (var stroke in CurrentPattern?.Strokes ?? [])
        {
            var index = stroke.Notes.ToList().IndexOf(note);
            if (index >= 0) return (stroke, index);
        }
        return (null, -1);
    }

    private static T Next<T>(T value) where T : struct, Enum
    {
        var values = Enum.GetValues<T>();
        return values[(Array.IndexOf(values, value) + 1) % values.Length];
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(CurrentPattern));
        if (_track is not null) _compositionService.NotifyTrackContentChanged(_track);
    }
}
