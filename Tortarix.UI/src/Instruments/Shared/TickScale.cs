using Tortarix.UI.Instruments.Piano;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The time axis of a piano roll for the lanes drawn under it (articulation, bend, chord strips):
/// it reads the viewport live, so it follows its scroll and zoom.
/// </summary>
public sealed class TickScale
{
    private readonly PianoRollViewport _viewport;

    internal TickScale(PianoRollViewport viewport) => _viewport = viewport;

    public double TickWidth => _viewport.TickWidth;

    public double TickToX(long tick) => _viewport.TickToX(tick);

    public long XToTick(double x) => _viewport.XToTick(x);
}
