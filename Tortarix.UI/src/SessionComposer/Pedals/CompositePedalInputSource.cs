namespace Tortarix.UI.SessionComposer.Pedals;

/// <summary>Several pedal sources as one: re-raises each part's events; disposing it disposes the parts.</summary>
internal sealed class CompositePedalInputSource : IPedalInputSource
{
    private readonly List<IPedalInputSource> _sources = [];

    public event Action<int, bool>? PedalChanged;

    public void Add(IPedalInputSource source)
    {
        _sources.Add(source);
        source.PedalChanged += Forward;
    }

    public void Dispose()
    {
        foreach (var source in _sources)
        {
            source.PedalChanged -= Forward;
            source.Dispose();
        }
        _sources.Clear();
    }

    private void Forward(int pedal, bool pressed) => PedalChanged?.Invoke(pedal, pressed);
}
