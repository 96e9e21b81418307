/*
 * Keeps one parameter's automation points sorted by tick and reads values between them by linear
 * interpolation; AddPoint and MovePoint keep the order that ValueAt's binary search relies on.
 */
namespace Tortarix.Core.Effects;

public sealed class AutomationLane
{
    private readonly List<AutomationPoint> _points = new();

    public IReadOnlyList<AutomationPoint> Points => _points;
    public string ParameterName { get; init; } = "";
    public AudioEffectSlot Slot { get; init; }

    /// <summary>
    /// Returns null when there are no points or the tick is before the first one; the last value
    /// holds past the end.
    /// </summary>
    public float? ValueAt(long tick)
    {
        if (_points.Count == 0) return null;
        if (tick < _points[0].Tick) return null;
        if (_points.Count == 1) return _points[0].Value;
        if (tick >= _points[^1].Tick) return _points[^1].Value;

        var query = new AutomationPoint(tick, 0f);
        var index = _points.BinarySearch(query, TickComparer.Instance);
        if (index >= 0) return _points[index].Value; // exact hit

        // Here ~index lies between 1 and Count-1, so both neighbours exist and their ticks differ.
        var insertionPoint = ~index;
        var before = _points[insertionPoint - 1];
        var after = _points[insertionPoint];
        // E.g. points (0, 0) and (100, 1) at tick 25 give t 0.25 and the value 0.25.
        var t = (float)(tick - before.Tick) / (after.Tick - before.Tick);
        return before.Value + (after.Value - before.Value) * t;
    }

    public void AddPoint(AutomationPoint point)
    {
        var index = _points.BinarySearch(point, TickComparer.Instance);
        if (index < 0) index = ~index;
        _points.Insert(index, point);
    }

    /// <summary>
    /// Re-adding puts the point back in sorted position; it gets the default Linear mode.
    /// </summary>
    public void MovePoint(int index, long newTick, float newValue)
    {
        _points.RemoveAt(index);
        AddPoint(new AutomationPoint(newTick, newValue));
    }

    public void RemovePoint(int index) => _points.RemoveAt(index);

    private sealed class TickComparer : IComparer<AutomationPoint>
    {
        public static readonly TickComparer Instance = new();
        public int Compare(AutomationPoint x, AutomationPoint y) => x.Tick.CompareTo(y.Tick);
    }
}
