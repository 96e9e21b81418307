using Tortarix.Sequencer.Model;
using Tortarix.Theory;

namespace Tortarix.Sequencer.Playback;

/// <summary>
/// A one-shot event that takes effect at a specific tick.
/// </summary>
public abstract record ClipEvent(long Tick)
{
    /// <summary>
    /// Start a clip at <see cref="Tick"/>, offset by <see cref="OffsetFrames"/>,
    /// with the given <see cref="Playback"/> settings.
    /// </summary>
    public sealed record Start(long Tick, int ClipId, int OffsetFrames, ClipPlayback Playback) : ClipEvent(Tick);

    /// <summary>
    /// End a clip, with a fade-out.
    /// </summary>
    public sealed record Stop(long Tick, int ClipId, float FadeMs, FadeCurve Curve) : ClipEvent(Tick);
}
