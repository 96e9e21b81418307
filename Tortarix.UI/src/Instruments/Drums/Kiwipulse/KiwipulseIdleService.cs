using Avalonia.Threading;
using Tortarix.Audio.Kiwipulse;

namespace Tortarix.UI.Instruments.Drums.Kiwipulse;

/// <summary>Lets the Kiwipulse engine do its periodic work (draining generated MIDI) from a UI-thread timer.</summary>
public sealed class KiwipulseIdleService : IDisposable
{
    private readonly DispatcherTimer _timer;

    public KiwipulseIdleService(IKiwipulseHost host)
    {
        // 30 ms: often enough for generated MIDI to follow the beat closely.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Background, (_, _) => host.Poll());
        _timer.Start();
    }

    public void Dispose() => _timer.Stop();
}
