namespace Tortarix.Sequencer.Model;

/// <summary>
/// One breakpoint of a vocal layer's level curve: a linear gain, relative to the section
/// level, applied to the layer at a position on the section's own timeline (seconds from
/// the section start, independent of tempo). Piecewise-linear between adjacent points.
/// </summary>
public sealed class VoiceGainPoint
{
    /// <summary>
    /// Neither argument is checked, so negative times or levels are stored as given.
    /// </summary>
    public VoiceGainPoint(double timeSeconds, double level)
    {
        TimeSeconds = timeSeconds;
        Level = level;
    }

    /// <summary>Position within the vocal section, in seconds from the section start.</summary>
    public double TimeSeconds { get; }

    /// <summary>Linear gain applied from this point, where 1.0 is unity and 0.0 is silence.</summary>
    public double Level { get; }
}
