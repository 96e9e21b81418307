namespace Tortarix.Generative.Transforms;

/// <summary>
/// Options for ChordToneLockTransform; the defaults keep passing tones up to 240 ticks long.
/// </summary>
public sealed record ChordToneLockOptions
{
    /// <summary>
    /// Keep short non-harmonic notes
    /// </summary>
    public bool AllowPassingTones { get; init; } = true;

    /// <summary>
    /// Longest tick length of a non-harmonic note that is kept
    /// </summary>
    public long PassingToneMaxDuration { get; init; } = 240;
}
