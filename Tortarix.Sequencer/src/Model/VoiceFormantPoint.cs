namespace Tortarix.Sequencer.Model;

/// <summary>
/// One breakpoint of a vocal layer's formant offset: a pitch shift, in semitones, applied
/// to the layer at a position on the section's own timeline (seconds from the section
/// start, independent of tempo). Piecewise-linear between adjacent points.
/// </summary>
public sealed class VoiceFormantPoint
{
    /// <summary>
    /// Neither argument is checked; breakpoint order and range are left to whoever builds the
    /// chain.
    /// </summary>
    public VoiceFormantPoint(double timeSeconds, double semitones)
    {
        TimeSeconds = timeSeconds;
        Semitones = semitones;
    }

    /// <summary>Position within the vocal section, in seconds from the section start.</summary>
    public double TimeSeconds { get; }

    /// <summary>Formant-preserved pitch shift applied from this point, in semitones.</summary>
    public double Semitones { get; }
}
