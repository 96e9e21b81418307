/*
 * Backs a drum step-grid editor. It holds one groove pattern and edits whichever layer is showing:
 * the groove itself, its fill, or one of its accents, as resolved by ActivePattern. Cell edits
 * write into the per-cell arrays of that layer, most then invoke PatternChanged and raise a change
 * for Pattern so bindings redraw. Selection is a set of (voice, step) cells plus a primary cell.
 * Drags record a start value in a Start method, recompute from the pointer offset in an Update
 * method and stop in EndVelocityDrag. Note edits buffer digits between StartNoteEdit and
 * CommitNoteEdit or CancelNoteEdit, while kit, lane-timing and piece queries go to optional
 * services or the track config.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Generative.Groove;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;

namespace Tortarix.UI.Instruments.Drums;

public sealed class DrumStepEditorViewModel : ViewModelBase
{
    private readonly DrumPieceService? _drumPieces;

    private readonly IKiwipulseHost? _kiwipulse;

    /// <summary>
    /// A set, so selecting the same cell twice keeps one entry. Coordinates are not checked on add,
    /// so the set can hold cells the current layer lacks, which is why the bulk edits filter it
    /// first.
    /// </summary>
    private readonly HashSet<(int Voice, int Step)> _selected = new();

    private DrumStepEditorViewModel.Tab _activeTab;

    private DrumPattern? _pattern;

    /// <summary>
    /// Primary cell of the selection, -1 for none. Set by Select, ToggleSelection and SelectAll,
    /// and read by PrimarySound and PrimaryCondition, which bounds-check it against the layer.
    /// </summary>
    private int _primaryStep = -1;

    private int _primaryVoice = -1;

    /// <summary>
    /// Values captured by the Start*Drag methods. Each Update*Drag computes the new value from
    /// these plus the total pointer offset rather than adding increments, so rounding does not
    /// build up over a long drag.
    /// </summary>
    private float _dragStartVel;
    private byte _dragStartProb;
    private sbyte _dragStartMicro;
    private double _dragStartX;
    private double _dragStartY;
    private int _dragStep = -1;
    private int _dragVoice = -1;

    /// <summary>
    /// -1 until a playhead position is assigned.
    /// </summary>
    private long _playheadTick = -1;

    /// <summary>
    /// Index into the groove's Accents for the Accent tab, -1 for none. It has no change
    /// notification of its own, and readers learn of changes through ActiveTab or Pattern.
    /// </summary>
    public int ActiveAccentIndex { get; private set; } = -1;

    /// <summary>
    /// Falls back to the groove when the chosen layer is missing. For example, on the Accent tab
    /// with ActiveAccentIndex 2 and only two accents, the groove is returned and edited.
    /// </summary>
    public DrumPattern? ActivePattern => ActiveTab switch
    {
        DrumStepEditorViewModel.Tab.Fill when _pattern?.Fill is not null
        => _pattern.Fill,
        DrumStepEditorViewModel.Tab.Accent when _pattern is not null
        && ActiveAccentIndex >= 0 && ActiveAccentIndex < _pattern.Accents.Count
        => _pattern.Accents[ActiveAccentIndex].Pattern,
        _ => _pattern,
    };

    public enum Tab
    {
        Groove, Fill, Accent
    }

    /// <summary>
    /// The setter goes through Set, so views hear about tab changes made by the switching and
    /// creation methods.
    /// </summary>
    public DrumStepEditorViewModel.Tab ActiveTab
    {
        get => _activeTab;
        private set => Set(ref _activeTab, value);
    }

    public bool HasSelection => _selected.Count > 0;

    public bool IsDraggingVelocity { get; private set; }

    public bool IsDraggingProbability { get; private set; }

    public bool IsDraggingMicroTiming { get; private set; }

    /// <summary>
    /// -1 when no drag is running.
    /// </summary>
    public int DragVoice => _dragVoice;

    /// <summary>The voice whose note is being edited, or -1.</summary>
    public int EditingNoteVoice { get; private set; } = -1;

    public bool IsEditingNote => EditingNoteVoice >= 0;

    public string NoteEditBuffer { get; private set; } = "";

    /// <summary>
    /// Assign whole patterns here so the tab and sub-row state are repaired. The new value is
    /// stored first, and ActiveTab is then corrected against it.
    /// </summary>
    public DrumPattern? Pattern
    {
        get => _pattern;
        set
        {
            Set(ref _pattern, value);
            // The active tab may no longer exist after a reload.
            // The accent might point past pattern boundaries.
            if (ActiveTab == DrumStepEditorViewModel.Tab.Fill)
            {
                if (value?.Fill is null)
                {
                    ActiveTab = DrumStepEditorViewModel.Tab.Groove;
                }
            }

            if (ActiveTab == DrumStepEditorViewModel.Tab.Accent)
            {
                // Example: an Accent tab on index 3 and a new pattern with 3 accents returns to
                // Groove with index -1.
                if (value is null || ActiveAccentIndex >= value.Accents.Count)
                {
                    ActiveAccentIndex = -1;
                    ActiveTab = DrumStepEditorViewModel.Tab.Groove;
                }
            }

            // Drop sub‑row state for lanes the new kit does not have.
            // The kit may change wile we edit.
            Subrows.TrimTo(value?.Voices.Length ?? 0);
        }
    }

    /// <summary>
    /// -1 until the first position is set.
    /// </summary>
    public long PlayheadTick
    {
        get => _playheadTick;
        set => Set(ref _playheadTick, value);
    }

    /// <summary>
    /// Upper bound for fill-bar stepping, accent bar counts and ResolvedFillBar.
    /// </summary>
    public int TotalBars { get; set; } = 1;

    /// <summary>
    /// Demands an edit cow. Returns the edited pattern, or null.
    /// </summary>
    public Func<Task<DrumPattern?>>? RequestEdit { get; set; }

    /// <summary>
    /// A stored FillBar of 0 or less means the last bar. Example with TotalBars 4: FillBar 0 gives
    /// 4, FillBar 6 is clamped to 4 and FillBar 2 stays 2. With no pattern the result is 1.
    /// </summary>
    public int ResolvedFillBar =>
        Pattern is null ? 1
        : Pattern.FillBar > 0 ? Math.Clamp(Pattern.FillBar, 1, TotalBars)
        : TotalBars;

    /// <summary>
    /// Both services are optional. Without them the kit queries return empty lists and the
    /// piece-separation methods do nothing.
    /// </summary>
    public DrumStepEditorViewModel(
        DrumPieceService? drumPieces = null,
        IKiwipulseHost? kiwipulse = null)
    {
        _drumPieces = drumPieces;
        _kiwipulse = kiwipulse;
    }

    /// <summary>
    /// Works only on a cell that is on, and returns null when there is no layer or the cell is off.
    /// The caller must pass in-range indices, because nothing here checks them. The floor of 0.01
    /// keeps an active hit audible: for example 0.95 + 0.1 gives 1, and 0.05 − 0.2 gives 0.01.
    /// </summary>
    public float? AdjustCellVelocity(int voice, int step, float delta)
    {
        var pattern = ActivePattern;
        if (pattern is null || !pattern.Steps[voice, step])
        {
            return null;
        }

        var value = Math.Clamp(pattern.Velocities[voice, step]
                     + delta, 0.01f, 1f);
        pattern.Velocities[voice, step] = value;
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
        return value;
    }

    /// <summary>
    /// Probability is a percentage. The clamp runs on the int before the byte cast, so 95 + 10
    /// gives 100 rather than wrapping.
    /// </summary>
    public byte? AdjustCellProbability(int voice, int step, int delta)
    {
        var pattern = ActivePattern;
        if (pattern is null || !pattern.Steps[voice, step])
        {
            return null;
        }

        var value = (byte)Math.Clamp(pattern.Probability[voice, step]
                    + delta, 0, 100);
        pattern.Probability[voice, step] = value;
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
        return value;
    }

    /// <summary>
    /// The range −64..63 matches sbyte, so the cast after clamping cannot wrap.
    /// </summary>
    public sbyte? AdjustCellMicroTiming(
        int voice, int step, int delta)
    {
        var pattern = ActivePattern;
        if (pattern is null || !pattern.Steps[voice, step])
        {
            return null;
        }

        var value = (sbyte)Math.Clamp(pattern.MicroTiming[voice, step]
                    + delta, -64, 63);
        pattern.MicroTiming[voice, step] = value;
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
        return value;
    }

    /// <summary>
    /// The ratchet count stays within 1..8: 8 + 1 stays 8, and 1 − 3 gives 1.
    /// </summary>
    public byte? AdjustCellRatchet(int voice, int step, int delta)
    {
        var pattern = ActivePattern;
        if (pattern is null || !pattern.Steps[voice, step])
        {
            return null;
        }

        var value = (byte)Math.Clamp(pattern.Ratchet[voice, step]
                    + delta, 1, 8);
        pattern.Ratchet[voice, step] = value;
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
        return value;
    }

    /// <summary>
    /// Absolute counterpart of AdjustCellVelocity with the same clamp. It returns the value
    /// actually stored so the caller can show it.
    /// </summary>
    public float? SetCellVelocity(int voice, int step, float value)
    {
        var pattern = ActivePattern;
        if (pattern is null || !pattern.Steps[voice, step])
        {
            return null;
        }

        value = Math.Clamp(value, 0.01f, 1f);
        pattern.Velocities[voice, step] = value;
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
        return value;
    }

    /// <summary>
    /// Absolute probability with the same 0..100 clamp as the adjust variant.
    /// </summary>
    public byte? SetCellProbability(int voice, int step, int value)
    {
        var pattern = ActivePattern;
        if (pattern is null || !pattern.Steps[voice, step])
        {
            return null;
        }

        var next = (byte)Math.Clamp(value, 0, 100);
        pattern.Probability[voice, step] = next;
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
        return next;
    }

    /// <summary>
    /// Absolute micro-timing within −64..63.
    /// </summary>
    public sbyte? SetCellMicroTiming(int voice, int step, int value)
    {
        var pattern = ActivePattern;
        if (pattern is null || !pattern.Steps[voice, step])
        {
            return null;
        }

        var next = (sbyte)Math.Clamp(value, -64, 63);
        pattern.MicroTiming[voice, step] = next;
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
        return next;
    }

    /// <summary>
    /// Absolute ratchet count within 1..8.
    /// </summary>
    public byte? SetCellRatchet(int voice, int step, int value)
    {
        var pattern = ActivePattern;
        if (pattern is null || !pattern.Steps[voice, step])
        {
            return null;
        }

        var next = (byte)Math.Clamp(value, 1, 8);
        pattern.Ratchet[voice, step] = next;
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
        return next;
    }

    /// <summary>
    /// An offset clamped to 0 means "no offset". The entry is removed, and the step's sound slot is
    /// set back to null once nothing is left in it. A non-zero offset replaces the entry for
    /// paramId or appends a new one. A ninth distinct parameter is refused, and the method returns
    /// without notifying.
    /// </summary>
    public void SetCellParameterOffset(
        int voice, int step, int paramId, float offset)
    {
        var pattern = ActivePattern;
        if (pattern is null || !pattern.Steps[voice, step])
        {
            return;
        }

        var value = Math.Clamp(offset, -1f, 1f);
        var sound = pattern.StepSounds[voice, step];
        if (value == 0f)
        {
            if (sound is null)
            {
                return;
            }

            sound.Offsets.RemoveAll(
                o => o.Parameter == paramId);
            if (sound.IsEmpty)
            {
                pattern.StepSounds[voice, step] = null;
            }
        }
        else
        {
            // Creates the sound and stores it in the grid in one step, so the entry added below is
            // kept.
            sound ??= pattern.StepSounds[voice, step] = new();
            var index = sound.Offsets.FindIndex(
                o => o.Parameter == paramId);
            var offsetEntry = new DrumStepParameterOffset(paramId, value);
            if (index >= 0)
            {
                sound.Offsets[index] = offsetEntry;
            }
            else if (sound.Offsets.Count < 8)
            {
                sound.Offsets.Add(offsetEntry);
            }
            else
            {
                return;
            }
        }

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// The cell's offset for the parameter, or 0.
    /// </summary>
    public float ParameterOffset(int voice, int step, int paramId)
    {
        var pattern = ActivePattern;
        if (pattern is null ||
            voice < 0 || voice >= pattern.Voices.Length ||
            step < 0 || step >= pattern.StepCount)
        {
            return 0f;
        }

        var sound = pattern.StepSounds[voice, step];
        if (sound is null)
        {
            return 0f;
        }

        foreach (var entry in sound.Offsets)
        {
            if (entry.Parameter == paramId)
            {
                return entry.Offset;
            }
        }

        return 0f;
    }

    /// <summary>
    /// A sound of -1 clears the override, and a step sound left empty goes back to null. Any other
    /// value creates the step sound where needed. Cells outside the layer or switched off are
    /// skipped. Change events fire even when nothing matched.
    /// </summary>
    public void SetSelectionSound(int sound)
    {
        var pattern = ActivePattern;
        if (pattern is null)
        {
            return;
        }

        foreach (var (voice, step) in _selected)
        {
            if (voice < 0 || voice >= pattern.Voices.Length ||
                step < 0 || step >= pattern.StepCount ||
                !pattern.Steps[voice, step])
            {
                continue;
            }

            var ss = pattern.StepSounds[voice, step];
            if (sound == -1)
            {
                if (ss is not null)
                {
                    ss.Sound = -1;
                    if (ss.IsEmpty)
                    {
                        pattern.StepSounds[voice, step] = null;
                    }
                }
            }
            else
            {
                ss ??= pattern.StepSounds[voice, step] = new();
                ss.Sound = sound;
            }
        }

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// -1 when there is no primary cell, it lies outside the layer, or it has no sound override.
    /// </summary>
    public int PrimarySound
    {
        get
        {
            var pattern = ActivePattern;
            if (pattern is null ||
                _primaryVoice < 0 ||
                _primaryVoice >= pattern.Voices.Length ||
                _primaryStep < 0 ||
                _primaryStep >= pattern.StepCount)
            {
                return -1;
            }

            return pattern.StepSounds[_primaryVoice, _primaryStep]?.Sound
                   ?? -1;
        }
    }

    /// <summary>
    /// The kit behind the track's drum module.
    /// </summary>
    public IReadOnlyList<KiwipulseDrum> KitDrums(Track? track)
    {
        if (_kiwipulse is null || track is null)
        {
            return Array.Empty<KiwipulseDrum>();
        }
        var session = _kiwipulse.SessionFor(track);
        return session.HasKit ? session.Drums : Array.Empty<KiwipulseDrum>();
    }

    /// <summary>
    /// The parameters that may be choreographed in one lane. Empty when the
    /// track has no kit.
    /// </summary>
    public IReadOnlyList<KiwipulseParameter> LaneParameters(
        Track? track, int voice)
    {
        if (_kiwipulse is null || track is null || voice < 0)
        {
            return Array.Empty<KiwipulseParameter>();
        }
        var session = _kiwipulse.SessionFor(track);
        return session.HasKit
            ? session.LockableParameters(voice)
            : Array.Empty<KiwipulseParameter>();
    }

    /// <summary>
    /// Sets the timing override of the voice sharing a lane by role. The
    /// pattern voice need not be the role's primary.
    /// </summary>
    public void SetLaneTiming(
        Track kit, DrumVoiceRole role, DrumLaneTiming timing)
    {
        var config = kit.GetConfig<DrumTrackConfig>();
        if (config is null)
        {
            return;
        }

        if (timing.IsCustom)
        {
            config.LaneTiming[role] = timing;
        }
        else
        {
            config.LaneTiming.Remove(role);
        }

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// A missing track, config or role entry reads as Inherit.
    /// </summary>
    public DrumLaneTiming LaneTiming(Track? kit, DrumVoiceRole role)
    {
        var config = kit?.GetConfig<DrumTrackConfig>();
        return config is not null
               && config.LaneTiming.TryGetValue(
                   role, out var timing)
            ? timing
            : DrumLaneTiming.Inherit;
    }


    /// <summary>
    /// Always when there is no valid primary cell.
    /// </summary>
    public DrumStepCondition PrimaryCondition
    {
        get
        {
            var pattern = ActivePattern;

            if (pattern is null ||
                _primaryVoice < 0 ||
                _primaryVoice >= pattern.Voices.Length ||
                _primaryStep < 0 ||
                _primaryStep >= pattern.StepCount)
            {
                return DrumStepCondition.Always;
            }

            return pattern.Conditions[_primaryVoice, _primaryStep];
        }
    }

    /// <summary>
    /// Reads the groove's fill regardless of the tab showing.
    /// </summary>
    public bool HasFill => _pattern?.Fill is not null;

    /// <summary>
    /// Unlike the other selection edits, this writes the condition to cells that are off as well.
    /// It only bounds-checks them.
    /// </summary>
    public void SetSelectedCondition(DrumStepCondition condition)
    {
        var pattern = ActivePattern;
        if (pattern is null || _selected.Count == 0)
        {
            return;
        }

        foreach (var (voice, step) in _selected)
        {
            if (voice >= 0 && voice < pattern.Voices.Length
             && step >= 0 && step < pattern.StepCount)
            {
                pattern.Conditions[voice, step] = condition;
            }
        }

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Euclidean fill for the lane. Existing hits are replaced by design:
    /// "spread <i>n</i> across the bar" is the whole meaning.
    /// </summary>
    public void ApplyEuclid(int voice, int hits, int rotation)
    {
        var pattern = ActivePattern;
        if (pattern is null
         || voice < 0
         || voice >= pattern.Voices.Length)
        {
            return;
        }

        var rhythm = EuclideanRhythm.Pattern(
            hits, pattern.StepCount, rotation);
        for (int step = 0; step < pattern.StepCount; step++)
        {
            pattern.Steps[voice, step] = rhythm[step];
        }

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Lane snapshot so the polymeter "classic" choice can be undone. May be
    /// empty if the lane is invalid.
    /// </summary>
    public bool[] CaptureLaneSteps(int voice)
    {
        var pattern = ActivePattern;
        if (pattern is null
         || voice < 0 || voice >= pattern.Voices.Length)
        {
            return Array.Empty<bool>();
        }

        bool[] before = new bool[pattern.StepCount];

        for (int step = 0; step < pattern.StepCount; step++)
        {
            before[step] = pattern.Steps[voice, step];
        }

        return before;
    }

    /// <summary>
    /// Restores a lane snapshot.
    /// </summary>
    public void RestoreLaneSteps(int voice, bool[] steps)
    {
        var pattern = ActivePattern;
        if (pattern is null
         || voice < 0 || voice >= pattern.Voices.Length)
        {
            return;
        }

        for (int step = 0;
            step < Math.Min(pattern.StepCount, steps.Length);
            step++)
        {
            pattern.Steps[voice, step] = steps[step];
        }

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// How many hits the lane currently has — the "choose" slider is only
    /// meaningful against this.
    /// </summary>
    public int LaneHitCount(int voice)
    {
        var pattern = ActivePattern;
        if (pattern is null ||
            voice < 0 || voice >= pattern.Voices.Length)
        {
            return 0;
        }

        int hits = 0;
        for (int step = 0; step < pattern.StepCount; step++)
        {
            if (pattern.Steps[voice, step])
            {
                hits++;
            }
        }

        return hits;
    }

    /// <summary>
    /// Each cell gets the same delta and is clamped on its own. For example +0.1 on 0.95 and 0.5
    /// gives 1.0 and 0.6, so cells at a limit lose their spacing to the others.
    /// </summary>
    public void AdjustSelectedVelocity(float delta)
    {
        var pattern = ActivePattern;
        if (pattern is null || _selected.Count == 0)
        {
            return;
        }

        // These selection loops skip cells outside the current layer's bounds (see
        // SelectedCellsIn). Empty cells in the selection are changed as well.
        foreach (var (voice, step) in SelectedCellsIn(pattern))
        {
            pattern.Velocities[voice, step] = Math.Clamp(
                pattern.Velocities[voice, step] + delta, 0.01f, 1f);
        }

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Same per-cell clamp as AdjustCellProbability, applied across the selection.
    /// </summary>
    public void AdjustSelectedProbability(int delta)
    {
        var pattern = ActivePattern;
        if (pattern is null || _selected.Count == 0)
        {
            return;
        }

        foreach (var (voice, step) in SelectedCellsIn(pattern))
        {
            pattern.Probability[voice, step] = (byte)Math.Clamp(
                pattern.Probability[voice, step] + delta, 0, 100);
        }

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Per-cell clamp to −64..63 across the selection.
    /// </summary>
    public void AdjustSelectedMicroTiming(int delta)
    {
        var pattern = ActivePattern;
        if (pattern is null || _selected.Count == 0)
        {
            return;
        }

        foreach (var (voice, step) in SelectedCellsIn(pattern))
        {
            pattern.MicroTiming[voice, step] = (sbyte)Math.Clamp(
                pattern.MicroTiming[voice, step] + delta, -64, 63);
        }

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Per-cell clamp to 1..8 across the selection.
    /// </summary>
    public void AdjustSelectedRatchet(int delta)
    {
        var pattern = ActivePattern;
        if (pattern is null || _selected.Count == 0)
        {
            return;
        }

        foreach (var (voice, step) in SelectedCellsIn(pattern))
        {
            pattern.Ratchet[voice, step] = (byte)Math.Clamp(
                pattern.Ratchet[voice, step] + delta, 1, 8);
        }

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }


    /// <summary>
    /// Buffers a digit. A fourth digit is ignored — MIDI notes are 0–127, so
    /// they never need more than three.
    /// </summary>
    public bool AppendNoteDigit(char ch)
    {
        if (!char.IsDigit(ch) || NoteEditBuffer.Length >= 3)
        {
            return false;
        }
        NoteEditBuffer = NoteEditBuffer + ch;
        OnPropertyChanged(nameof(NoteEditBuffer));
        return true;
    }

    /// <summary>
    /// Removes the last digit in the  buffer.
    /// </summary>
    public bool BackspaceNoteEdit()
    {
        if (NoteEditBuffer.Length == 0)
        {
            return false;
        }
        NoteEditBuffer =
            NoteEditBuffer[..^1];
        OnPropertyChanged(nameof(NoteEditBuffer));
        return true;
    }

    /// <summary>
    /// Abandons the edit without changing the note.
    /// </summary>
    public void CancelNoteEdit()
    {
        EditingNoteVoice = -1;
        NoteEditBuffer = "";
        OnPropertyChanged(nameof(EditingNoteVoice));
    }

    /// <summary>
    /// Returns early on an empty selection so no change is raised. Like the other selection
    /// methods, it announces through Pattern even though no pattern data changes, and it does not
    /// invoke PatternChanged.
    /// </summary>
    public void ClearSelection()
    {
        if (_selected.Count == 0)
        {
            return;
        }
        _selected.Clear();
        _primaryVoice = -1;
        _primaryStep = -1;
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Applies the buffered digits to the voice's MIDI note. An empty, absurd
    /// or out-of-range buffer discards the edit rather than writing zero.
    /// 
    /// </summary>
    public bool CommitNoteEdit()
    {
        if (EditingNoteVoice < 0 || _pattern == null)
        {
            return false;
        }

        if (int.TryParse(NoteEditBuffer, out int note)
            && note is >= 0 and <= 127)
        {
            var voice = _pattern.Voices[EditingNoteVoice];
            // The voice is replaced with a copy, not changed in place. Fills and accents hold
            // their own cloned voice arrays, so they keep the old note.
            _pattern.Voices[EditingNoteVoice] = voice with { MidiNote = note };
            PatternChanged?.Invoke();
        }

        EditingNoteVoice = -1;
        NoteEditBuffer = "";
        OnPropertyChanged(nameof(EditingNoteVoice));
        return true;
    }

    public int SelectionCount => _selected.Count;

    /// <summary>
    /// The selected cells inside the layer's bounds. A selection made on another layer or kit can
    /// hold cells the layer does not have, and those are skipped.
    /// </summary>
    private IEnumerable<(int Voice, int Step)> SelectedCellsIn(DrumPattern pattern) =>
        _selected.Where(c => c.Voice >= 0 && c.Voice < pattern.Voices.Length
            && c.Step >= 0 && c.Step < pattern.StepCount);

    public int PrimaryVoice => _primaryVoice;

    public int PrimaryStep => _primaryStep;

    /// <summary>
    /// Adds the cell to the selection, or removes it.
    /// </summary>
    public void ToggleSelection(int voice, int step)
    {
        if (!_selected.Remove((voice, step)))
        {
            _selected.Add((voice, step));
            _primaryVoice = voice;
            _primaryStep = step;
        }
        else if (_primaryVoice == voice && _primaryStep == step)
        {
            _primaryVoice = -1;
            _primaryStep = -1;
        }
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// The new accent shares the groove's voices (as a cloned array), step count, map and length,
    /// but starts with an empty grid and plays every 2 bars. It then becomes the shown layer.
    /// </summary>
    public void CreateAccent()
    {
        if (_pattern is null)
        {
            return;
        }

        // Model-only state change. The view-model doesn't know any
        // persistence path so it asks the dock to realize the
        // edit in order for the cow's knot to have the latest patterns.
        var accent = new DrumAccentPattern(
            new DrumPattern(
                (DrumVoice[])_pattern.Voices.Clone(),
                _pattern.StepCount, _pattern.Map)
            { Name = "Accent", LengthTicks = _pattern.LengthTicks })
        {
            // Numbered from the current count: with two accents this makes "Accent 3" at index 2.
            Name = $"Accent {_pattern.Accents.Count + 1}",
            PlayEveryNBars = 2,
        };

        _pattern.Accents.Add(accent);
        ActiveAccentIndex = _pattern.Accents.Count - 1;
        ActiveTab = DrumStepEditorViewModel.Tab.Accent;
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Replaces any existing fill. Only the steps and velocities are copied from the groove, and
    /// the other per-cell values keep what a new DrumPattern starts with. FillBar is reset to 0,
    /// which ResolvedFillBar reads as the last bar.
    /// </summary>
    public void CreateFill()
    {
        if (_pattern is null)
        {
            return;
        }

        var fill = new DrumPattern(
            (DrumVoice[])_pattern.Voices.Clone(),
            _pattern.StepCount, _pattern.Map)
        {
            Name = "Fill",
            LengthTicks = _pattern.LengthTicks,
        };

        for (int voice = 0; voice < _pattern.Voices.Length; voice++)
        {
            for (int step = 0; step < _pattern.StepCount; step++)
            {
                fill.Steps[voice, step] = _pattern.Steps[voice, step];
                fill.Velocities[voice, step] = _pattern.Velocities[voice, step];
            }
        }

        _pattern.Fill = fill;
        _pattern.FillBar = 0;
        ActiveTab = DrumStepEditorViewModel.Tab.Fill;
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// The floor is 1, so an accent never goes below playing every bar.
    /// </summary>
    public void DecrementAccentBars(int index)
    {
        if (_pattern is null ||
            index < 0 ||
            index >= _pattern.Accents.Count)
        {
            return;
        }

        var a = _pattern.Accents[index];
        a.PlayEveryNBars = Math.Max(a.PlayEveryNBars - 1, 1);
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Steps back one bar and wraps from the first bar to the last, storing the last bar as 0. With
    /// TotalBars 4: resolved 1 becomes 4 and is stored as 0, 3 becomes 2, and 4 (stored 0) becomes
    /// 3.
    /// </summary>
    public void DecrementFillBar()
    {
        if (_pattern is null)
        {
            return;
        }

        var current = ResolvedFillBar;
        var next = current == 1 ? TotalBars : current - 1;
        _pattern.FillBar = next >= TotalBars ? 0 : next;

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Switches the cells off but keeps their other values. The whole selection is cleared,
    /// including cells outside this layer.
    /// </summary>
    public void DeleteSelected()
    {
        var pattern = ActivePattern;
        if (pattern is null || _selected.Count == 0)
        {
            return;
        }

        foreach (var (voice, step) in SelectedCellsIn(pattern))
        {
            pattern.Steps[voice, step] = false;
        }

        _selected.Clear();
        _primaryVoice = -1;
        _primaryStep = -1;

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Ends all three drag kinds together. The start values are left in place and are overwritten
    /// by the next Start call.
    /// </summary>
    public void EndVelocityDrag()
    {
        IsDraggingVelocity = false;
        IsDraggingProbability = false;
        IsDraggingMicroTiming = false;
        _dragVoice = -1;
        _dragStep = -1;
    }

    /// <summary>
    /// Capped at TotalBars: with 4 bars, an accent at 4 stays at 4.
    /// </summary>
    public void IncrementAccentBars(int index)
    {
        if (_pattern is null ||
            index < 0 ||
            index >= _pattern.Accents.Count)
        {
            return;
        }

        var a = _pattern.Accents[index];
        a.PlayEveryNBars = Math.Min(a.PlayEveryNBars + 1, TotalBars);
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Steps forward and wraps from the last bar to the first. With TotalBars 4: resolved 4 gives 4
    /// % 4 + 1 = 1, stored as 1, and resolved 3 gives 4, stored as 0.
    /// </summary>
    public void IncrementFillBar()
    {
        if (_pattern is null)
        {
            return;
        }

        var current = ResolvedFillBar;

        var next = current % TotalBars + 1;
        _pattern.FillBar = next >= TotalBars ? 0 : next;
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Cell access as data for Avalonia bindings.
    /// </summary>
    public bool IsCellOn(int voice, int step)
    {
        var pattern = ActivePattern;
        if (pattern is null)
        {
            return false;
        }

        return pattern.Steps[voice, step];
    }

    public bool IsSelected(int voice, int step)
    {
        return _selected.Contains((voice, step));
    }

    /// <summary>
    /// Keeps the Accent tab on a valid entry. Example with three accents: active 2, remove 0 gives
    /// 1, and active 2, remove 2 gives 2 clamped to 1. Removing the last accent returns to Groove.
    /// On other tabs the index is left as is.
    /// </summary>
    public void RemoveAccent(int index)
    {
        if (_pattern is null ||
            index < 0 ||
            index >= _pattern.Accents.Count)
        {
            return;
        }

        _pattern.Accents.RemoveAt(index);
        if (ActiveTab == DrumStepEditorViewModel.Tab.Accent)
        {
            if (_pattern.Accents.Count == 0)
            {
                ActiveAccentIndex = -1;
                ActiveTab = DrumStepEditorViewModel.Tab.Groove;
            }
            else
            {
                // Keeps the index inside the shorter list. It is moved back when the removed
                // accent came before the active one.
                if (index < ActiveAccentIndex)
                {
                    ActiveAccentIndex--;
                }

                ActiveAccentIndex = Math.Min(
                    ActiveAccentIndex, _pattern.Accents.Count - 1);
            }
        }

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Also drops the cell from the selection. It is written without a bounds check.
    /// </summary>
    public void RemoveCell(int voice, int step)
    {
        var pattern = ActivePattern;
        if (pattern is null)
        {
            return;
        }

        pattern.Steps[voice, step] = false;
        _selected.Remove((voice, step));
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Always returns to Groove, whichever tab was showing. FillBar is left unchanged.
    /// </summary>
    public void RemoveFill()
    {
        if (_pattern is null)
        {
            return;
        }

        _pattern.Fill = null;
        ActiveTab = DrumStepEditorViewModel.Tab.Groove;
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Replaces the selection with this one cell and makes it primary.
    /// </summary>
    public void Select(int voice, int step)
    {
        _selected.Clear();
        _selected.Add((voice, step));
        _primaryVoice = voice;
        _primaryStep = step;
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Starting a new edit drops any unfinished digits.
    /// </summary>
    public void StartNoteEdit(int voiceIndex)
    {
        EditingNoteVoice = voiceIndex;
        NoteEditBuffer = "";
        OnPropertyChanged(nameof(EditingNoteVoice));
    }

    /// <summary>
    /// Selects only cells that are on, scanning voice by voice and step by step. With no hits, the
    /// selection ends up empty.
    /// </summary>
    public void SelectAll()
    {
        var pattern = ActivePattern;
        if (pattern is null)
        {
            return;
        }

        _selected.Clear();

        // Primary sel becomes the first hit.
        for (int voice = 0; voice < pattern.Voices.Length; voice++)
        {
            for (int step = 0; step < pattern.StepCount; step++)
            {
                if (pattern.Steps[voice, step])
                {
                    _selected.Add((voice, step));
                    if (_selected.Count == 1)
                    {
                        _primaryVoice = voice;
                        _primaryStep = step;
                    }
                }
            }
        }

        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Captures the start value; UpdateVelocityDrag does nothing until this has set the flag. The
    /// indices are not checked.
    /// </summary>
    public void StartVelocityDrag(int voice, int step, double startY)
    {
        var pattern = ActivePattern;
        if (pattern is null)
        {
            return;
        }

        IsDraggingVelocity = true;
        _dragVoice = voice;
        _dragStep = step;
        _dragStartY = startY;
        _dragStartVel = pattern.Velocities[voice, step];
    }

    /// <summary>
    /// Captures the start probability for UpdateProbabilityDrag.
    /// </summary>
    public void StartProbabilityDrag(int voice, int step, double startY)
    {
        var pattern = ActivePattern;
        if (pattern is null)
        {
            return;
        }

        IsDraggingProbability = true;
        _dragVoice = voice;
        _dragStep = step;
        _dragStartY = startY;
        _dragStartProb = pattern.Probability[voice, step];
    }

    /// <summary>
    /// Captures the start offset; horizontal movement drives micro-timing.
    /// </summary>
    public void StartMicroTimingDrag(int voice, int step, double startX)
    {
        var pattern = ActivePattern;
        if (pattern is null)
        {
            return;
        }

        IsDraggingMicroTiming = true;
        _dragVoice = voice;
        _dragStep = step;
        _dragStartX = startX;
        _dragStartMicro = pattern.MicroTiming[voice, step];
    }

    /// <summary>
    /// Asking for Fill when there is no fill, or with no pattern, leaves the tab unchanged.
    /// Switching to Accent here keeps the current index. If that index is -1, ActivePattern shows
    /// the groove.
    /// </summary>
    public void SwitchTab(DrumStepEditorViewModel.Tab tab)
    {
        if (_pattern is null)
        {
            return;
        }

        if (tab == DrumStepEditorViewModel.Tab.Fill &&
            _pattern.Fill is null)
        {
            return;
        }

        // Stop pointing to an accent in while in a tab that can not have one.
        if (tab != DrumStepEditorViewModel.Tab.Accent)
        {
            ActiveAccentIndex = -1;
        }

        ActiveTab = tab;
    }

    /// <summary>
    /// An index outside the accent list is ignored, so the tab and index stay unchanged.
    /// </summary>
    public void SwitchToAccent(int index)
    {
        if (_pattern is null ||
            index < 0 ||
            index >= _pattern.Accents.Count)
        {
            return;
        }

        ActiveAccentIndex = index;
        // From one accent to another the tab stays, but the layer shown changes: announce it.
        if (ActiveTab == DrumStepEditorViewModel.Tab.Accent)
            OnPropertyChanged(nameof(ActiveTab));
        ActiveTab = DrumStepEditorViewModel.Tab.Accent;
    }

    /// Sub-row state for lanes whose body is many rows tall. View-only,
    /// like the zoom: it decides layout, never what is stored.
    internal DrumSubrowState Subrows { get; } = new();

    /// <summary>
    /// The stacking dimension as its stacking addresses.
    /// </summary>
    internal DrumLayer ActiveLayer => ActiveTab switch
    {
        DrumStepEditorViewModel.Tab.Fill => DrumLayer.Fill,
        DrumStepEditorViewModel.Tab.Accent =>
            DrumLayer.Accent(ActiveAccentIndex),
        _ => DrumLayer.Groove,
    };

    /// <summary>
    /// Moves to the layer a stacking chip addresses.
    /// </summary>
    internal void SwitchToLayer(DrumLayer layer)
    {
        // Goes through SwitchTab and SwitchToAccent so their checks apply. A missing fill or an
        // invalid accent index leaves the layer unchanged.
        switch (layer.Kind)
        {
            case DrumLayerKind.Fill:
                SwitchTab(DrumStepEditorViewModel.Tab.Fill);
                break;
            case DrumLayerKind.Accent:
                SwitchToAccent(layer.AccentIndex);
                break;
            default:
                SwitchTab(DrumStepEditorViewModel.Tab.Groove);
                break;
        }
    }

    /// <summary>
    /// Sub-row edits change layout only, so they announce Subrows and not Pattern.
    /// </summary>
    internal void ToggleLaneSubrows(int voice)
    {
        Subrows.ToggleExpanded(voice);
        OnPropertyChanged(nameof(Subrows));
    }

    internal void AddSubrow(int voice)
    {
        Subrows.AddNext(voice);
        OnPropertyChanged(nameof(Subrows));
    }

    internal void RemoveSubrow(int voice, DrumSubrowAxis axis)
    {
        Subrows.Remove(voice, axis);
        OnPropertyChanged(nameof(Subrows));
    }

    /// <summary>
    /// The strip's checklist: toggles one lock sub‑row.
    /// </summary>
    internal void ToggleLockSubrow(int voice, int paramId)
    {
        // Each locked parameter is its own axis, keyed by paramId.
        var axis = DrumSubrowAxis.Lock(paramId);
        if (Subrows.Shows(voice, axis))
        {
            Subrows.Remove(voice, axis);
        }
        else
        {
            Subrows.Add(voice, axis);
        }

        OnPropertyChanged(nameof(Subrows));
    }

    /// <summary>
    /// Flips only the on/off flag, so the cell's other values survive being switched off and on
    /// again.
    /// </summary>
    public void ToggleCell(int voice, int step)
    {
        var pattern = ActivePattern;
        if (pattern is null)
        {
            return;
        }

        pattern.Steps[voice, step] = !pattern.Steps[voice, step];
        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Asks the host for an editable copy first and toggles on that copy. It returns false when no
    /// host delegate is set or the request yields null, and the cell is then left untouched.
    /// </summary>
    public async Task<bool> ToggleCellWithCow(int voice, int step)
    {
        if (RequestEdit is null)
        {
            return false;
        }
        var edited = await RequestEdit();

        if (edited is null)
        {
            return false;
        }

        // Writes the field directly, so the Pattern setter's tab repair and sub-row trim do not
        // run here. ToggleCell then raises the Pattern change.
        _pattern = edited;
        ToggleCell(voice, step);
        return true;
    }

    /// <summary>
    /// Moving up raises velocity, and three row heights span the full range. Example: rowHeight 20
    /// gives 60 px, so dragging up 30 px from 0.5 adds 0.5 and gives 1.0. The cell is written
    /// whether or not it is on.
    /// </summary>
    public void UpdateVelocityDrag(double currentY, double rowHeight)
    {
        var pattern = ActivePattern;
        if (!IsDraggingVelocity || pattern is null)
        {
            return;
        }

        // Y goes down, velocity goes up -> reverted Y.
        var deltaY = _dragStartY - currentY;

        // Three lane heights for the full velocity range.
        var newVel = Math.Clamp(
            _dragStartVel + (float)(deltaY / (rowHeight * 3)),
            0.01f, 1f);
        pattern.Velocities[_dragVoice, _dragStep] = newVel;

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Uses the same three-row scale mapped to 0..100. Example: rowHeight 20, up 15 px from 50
    /// gives 15 / 60 × 100 = 25, so 75. Math.Round rounds halves to even.
    /// </summary>
    public void UpdateProbabilityDrag(double currentY, double rowHeight)
    {
        var pattern = ActivePattern;
        if (!IsDraggingProbability
            || pattern is null)
        {
            return;
        }

        var deltaY = _dragStartY - currentY;
        var newProb = (byte)Math.Clamp(
            _dragStartProb +
            (int)Math.Round(deltaY / (rowHeight * 3) * 100), 0, 100);
        pattern.Probability[_dragVoice, _dragStep] = newProb;

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// A zero or negative step width is ignored. Two column widths span 64 units. Example:
    /// stepWidth 40, dragging 20 px right gives 20 / 80 × 64 = 16 added to the start offset.
    /// </summary>
    public void UpdateMicroTimingDrag(double currentX, double stepWidth)
    {
        var pattern = ActivePattern;
        if (!IsDraggingMicroTiming ||
            pattern is null ||
            stepWidth <= 0)
        {
            return;
        }

        var deltaX = currentX - _dragStartX;
        
        // Two column widths across the full shift range.
        var newMicro = (sbyte)Math.Clamp(
            _dragStartMicro +
            (int)Math.Round(deltaX / (stepWidth * 2) * 64), -64, 63);
        pattern.MicroTiming[_dragVoice, _dragStep] = newMicro;

        PatternChanged?.Invoke();
        OnPropertyChanged(nameof(Pattern));
    }

    /// <summary>
    /// Invoked after changes to pattern or track data, including lane timing and MIDI notes, but
    /// not after selection changes.
    /// </summary>
    public Action? PatternChanged;

    public Action<int, float>? PreviewVoice;

    /// <summary>
    /// false when no drum-piece service was given.
    /// </summary>
    public bool IsPieceSeparated(Track kit, DrumVoiceRole role)
    {
        return _drumPieces?.IsSeparated(kit, role) == true;
    }

    /// <summary>
    /// A role that already has its own channel is merged back, otherwise it is split out under
    /// displayName. Nothing happens without the service.
    /// </summary>
    public void TogglePieceSeparation(Track kit, DrumVoiceRole role, string displayName)
    {
        if (_drumPieces is null)
        {
            return;
        }

        var piece = _drumPieces.FindChannel(kit, role);
        if (piece is null)
        {
            _drumPieces.Separate(kit, role, displayName);
        }
        else
        {
            _drumPieces.Merge(piece);
        }
        OnPropertyChanged(nameof(Pattern));
    }
}
