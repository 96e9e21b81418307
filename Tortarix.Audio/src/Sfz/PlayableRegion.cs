/*
 * Immutable records hold resolved settings for a region's filter, voice grouping and three-band
 * EQ, with a default for every field except EQ band frequencies.
 */
using Tortarix.FileFormats.Sfz.DTO;

namespace Tortarix.Audio.Sfz;

public record ResolvedFilter(
    SfzFilterType Type = SfzFilterType.Lpf2p,
    float CutoffHz = 0f,
    float ResonanceDb = 0f,
    int Keycenter = 60,
    int Keytrack = 0,
    int Veltrack = 0);

public record ResolvedVoiceGroup(
    int ExclusiveGroup = 0,
    int OffBy = 0,
    OffMode OffMode = OffMode.Fast,
    float OffTime = 0.006f);

public record EqBand(float Freq, float Bw = 1f, float Gain = 0f);

public record ResolvedEq(EqBand Band1, EqBand Band2, EqBand Band3)
{
    /// <summary>
    /// Every band has zero gain, so IsActive is false for this instance.
    /// </summary>
    public static readonly ResolvedEq Bypassed = new(
        new EqBand(50f, 1f, 0f),
        new EqBand(500f, 1f, 0f),
        new EqBand(5000f, 1f, 0f)
    );

    /// <summary>
    /// Only gain decides activity; non-default frequency or bandwidth with zero gain still counts
    /// as inactive.
    /// </summary>
    public bool IsActive => Band1.Gain != 0f || Band2.Gain != 0f || Band3.Gain != 0f;
}
