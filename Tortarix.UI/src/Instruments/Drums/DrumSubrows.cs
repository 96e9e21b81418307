using Tortarix.Sequencer.Drums;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>One per-step detail row under a lane: a step value, or a lock of one sound parameter.</summary>
internal readonly record struct DrumSubrowAxis(DrumSubrowKind Kind, int ParamId)
{
    public static DrumSubrowAxis Velocity => new(DrumSubrowKind.Velocity, 0);
    public static DrumSubrowAxis Chance => new(DrumSubrowKind.Chance, 0);
    public static DrumSubrowAxis Nudge => new(DrumSubrowKind.Nudge, 0);
    public static DrumSubrowAxis Lock(int paramId) => new(DrumSubrowKind.Lock, paramId);
}

/// <summary>Which sub-rows each lane shows, and whether the lane is open. View state only.</summary>
internal sealed class DrumSubrowState
{
    /// <summary>The order in which "+" adds the step-value rows.</summary>
    private static readonly DrumSubrowAxis[] StepAxes =
        [DrumSubrowAxis.Velocity, DrumSubrowAxis.Chance, DrumSubrowAxis.Nudge, new(DrumSubrowKind.Ratchet, 0)];

    private readonly Dictionary<int, List<DrumSubrowAxis>> _rows = [];
    private readonly HashSet<int> _expanded = [];

    /// <summary>The rows the lane shows; empty while it is collapsed.</summary>
    public IReadOnlyList<DrumSubrowAxis> For(int voice) =>
        _expanded.Contains(voice) && _rows.TryGetValue(voice, out var rows) ? rows : [];

    public bool IsExpanded(int voice) => _expanded.Contains(voice);

    public bool Shows(int voice, DrumSubrowAxis axis) => IndexOf(voice, axis) >= 0;

    public int IndexOf(int voice, DrumSubrowAxis axis)
    {
        var rows = For(voice);
        for (int i = 0; i < rows.Count; i++)
            if (rows[i] == axis) return i;
        return -1;
    }

    /// <summary>Adds the row (once) and opens the lane so it shows.</summary>
    public void Add(int voice, DrumSubrowAxis axis)
    {
        var rows = RowsOf(voice);
        if (!rows.Contains(axis)) rows.Add(axis);
        _expanded.Add(voice);
    }

    /// <summary>Adds the first step-value row the lane does not show yet.</summary>
    public void AddNext(int voice)
    {
        var rows = RowsOf(voice);
        foreach (var axis in StepAxes)
        {
            if (rows.Contains(axis)) continue;
            Add(voice, axis);
            return;
        }
    }

    public void Remove(int voice, DrumSubrowAxis axis)
    {
        if (_rows.TryGetValue(voice, out var rows)) rows.Remove(axis);
    }

    /// <summary>Opening a lane that has no rows yet gives it the velocity row.</summary>
    public void ToggleExpanded(int voice)
    {
        if (_expanded.Remove(voice)) return;
        if (RowsOf(voice).Count == 0) RowsOf(voice).Add(DrumSubrowAxis.Velocity);
        _expanded.Add(voice);
    }

    /// <summary>Forgets the lanes a kit of this many voices does not have.</summary>
    public void TrimTo(int voices)
    {
        foreach (var voice in _rows.Keys.Where(v => v >= voices).ToList()) _rows.Remove(voice);
        _expanded.RemoveWhere(v => v >= voices);
    }

    /// <summary>Drops the lane's lock rows for parameters it no longer has.</summary>
    public void TrimLocksTo(int voice, HashSet<int> paramIds)
    {
        if (_rows.TryGetValue(voice, out var rows))
            rows.RemoveAll(a => a.Kind == DrumSubrowKind.Lock && !paramIds.Contains(a.ParamId));
    }

    private List<DrumSubrowAxis> RowsOf(int voice) =>
        _rows.TryGetValue(voice, out var rows) ? rows : _rows[voice] = [];
}

/// <summary>Reads and writes a step's value on a sub-row axis as 0..1.</summary>
internal static class DrumSubrowValues
{
    public static string Label(DrumSubrowAxis axis, string? lockName) => axis.Kind switch
    {
        DrumSubrowKind.Chance => "Chance",
        DrumSubrowKind.Nudge => "Nudge",
        DrumSubrowKind.Ratchet => "Ratchet",
        DrumSubrowKind.Lock => lockName ?? $"Param {axis.ParamId}",
        _ => "Velocity",
    };

    /// <summary>Nudge and lock offsets go both ways from a neutral middle.</summary>
    public static bool IsBipolar(DrumSubrowAxis axis) => axis.Kind is DrumSubrowKind.Nudge or DrumSubrowKind.Lock;

    public static double Normalized(DrumPattern pattern, DrumSubrowAxis axis, int voice, int step) => axis.Kind switch
    {
        DrumSubrowKind.Chance => pattern.Probability[voice, step] / 100.0,
        DrumSubrowKind.Nudge => (pattern.MicroTiming[voice, step] / 64.0 + 1) / 2,
        DrumSubrowKind.Ratchet => (pattern.Ratchet[voice, step] - 1) / 7.0,
        DrumSubrowKind.Lock => (LockOffset(pattern.StepSounds[voice, step], axis.ParamId) + 1) / 2,
        _ => pattern.Velocities[voice, step],
    };

    public static void Apply(DrumStepEditorViewModel vm, DrumSubrowAxis axis, int voice, int step, double normalized)
    {
        switch (axis.Kind)
        {
            case DrumSubrowKind.Chance:
                vm.SetCellProbability(voice, step, (int)Math.Round(normalized * 100));
                break;
            case DrumSubrowKind.Nudge:
                vm.SetCellMicroTiming(voice, step, (int)Math.Round((normalized * 2 - 1) * 64));
                break;
            case DrumSubrowKind.Ratchet:
                vm.SetCellRatchet(voice, step, 1 + (int)Math.Round(normalized * 7));
                break;
            case DrumSubrowKind.Lock:
                vm.SetCellParameterOffset(voice, step, axis.ParamId, (float)(normalized * 2 - 1));
                break;
            default:
                vm.SetCellVelocity(voice, step, (float)normalized);
                break;
        }
    }

    private static double LockOffset(DrumStepSound? sound, int paramId) =>
        sound?.Offsets.Where(o => o.Parameter == paramId).Select(o => (double)o.Offset).FirstOrDefault() ?? 0;
}
