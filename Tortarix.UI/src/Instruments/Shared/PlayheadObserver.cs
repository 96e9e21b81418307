using Avalonia.Threading;
using Tortarix.UI.Core.Services;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Reports the section-relative playhead to an editor while playback runs, on a UI timer, and a
/// negative tick once playback stops so the editor can clear its playhead.
/// </summary>
internal sealed class PlayheadObserver
{
    private readonly CompositionService _composition;
    private readonly Action<long> _onTick;
    private readonly DispatcherTimer _timer;

    public PlayheadObserver(CompositionService composition, Action<long> onTick, int intervalMs)
    {
        _composition = composition;
        _onTick = onTick;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(intervalMs) };
        _timer.Tick += (_, _) => Poll();
        composition.PlaybackStarted += _timer.Start;
        composition.PlaybackStopped += Poll;
        if (composition.IsPlaying) _timer.Start();
    }

    private void Poll()
    {
        if (_composition.IsPlaying)
        {
            _onTick(_composition.RelativePlayheadTick);
            return;
        }
        _timer.Stop();
        _onTick(-1);
    }
}
