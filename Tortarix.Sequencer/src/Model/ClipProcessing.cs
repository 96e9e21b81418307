namespace Tortarix.Sequencer.Model;

/// <summary>
/// One parametric EQ band — a center frequency, bandwidth in octaves, and gain in dB.
/// </summary>
public struct ClipEqBand
{
    public ClipEqBand(float freqHz, float bandwidthOctaves, float gainDb)
    {
        FreqHz = freqHz;
        BandwidthOctaves = bandwidthOctaves;
        GainDb = gainDb;
    }

    /// <summary>Center frequency of the band, in Hz.</summary>
    public float FreqHz { get; set; }

    /// <summary>Bandwidth in octaves.</summary>
    public float BandwidthOctaves { get; set; }

    /// <summary>Band gain in dB (can be negative).</summary>
    public float GainDb { get; set; }
}

/// <summary>
/// Per-clip dynamics settings — a noise gate and a downward compressor.
/// </summary>
public struct ClipDynamics
{
    /// <summary>Noise gate threshold, in dB; levels below it are gated.</summary>
    public float GateThresholdDb { get; set; }

    /// <summary>Compressor threshold, in dB; levels above it are compressed downward.</summary>
    public float CompThresholdDb { get; set; }

    /// <summary>Compression ratio (1 = off).</summary>
    public float Ratio { get; set; }

    /// <summary>Attack time constant, in milliseconds.</summary>
    public float AttackMs { get; set; }

    /// <summary>Release time constant, in milliseconds.</summary>
    public float ReleaseMs { get; set; }

    /// <summary>Soft-knee width, in dB, for the compressor curve.</summary>
    public float KneeDb { get; set; }

    /// <summary>
    /// A flat no-op: gate at -100 dB, compressor threshold at 0 dB with 1:1 ratio and zero knee,
    /// and 10 ms / 100 ms attack/release.
    /// </summary>
    public static ClipDynamics None => new()
    {
        GateThresholdDb = -100f,
        CompThresholdDb = 0f,
        Ratio = 1f,
        AttackMs = 10f,
        ReleaseMs = 100f,
        KneeDb = 0f,
    };
}

/// <summary>
/// An audio clip's own processing: a 3-band EQ, gate/compressor dynamics, high-pass and
/// low-pass filters with resonance, fade lengths and curve, a reverse flag, a polarity invert
/// flag, and a pitch shift.
/// </summary>
public sealed class ClipProcessing
{
    /// <summary>
    /// Default bands sit a decade apart (50, 500, 5000 Hz), one octave wide, at 0 dB gain, so a
    /// fresh instance leaves the EQ flat.
    /// </summary>
    public ClipEqBand Band1 { get; set; } = new(freqHz: 50f, bandwidthOctaves: 1f, gainDb: 0f);
    public ClipEqBand Band2 { get; set; } = new(freqHz: 500f, bandwidthOctaves: 1f, gainDb: 0f);
    public ClipEqBand Band3 { get; set; } = new(freqHz: 5000f, bandwidthOctaves: 1f, gainDb: 0f);

    /// <summary>Noise gate + compressor.</summary>
    public ClipDynamics Dynamics { get; set; } = ClipDynamics.None;

    /// <summary>
    /// High-pass cutoff, in Hz. 0 = off.
    /// </summary>
    public float HighPassHz { get; set; }

    /// <summary>
    /// Low-pass cutoff, in Hz. 0 = off.
    /// </summary>
    public float LowPassHz { get; set; }

    /// <summary>
    /// Resonance boost of the filters, in dB (0 = none).
    /// </summary>
    public float FilterResonanceDb { get; set; }

    /// <summary>Fade-in length, in milliseconds.</summary>
    public float FadeInMs { get; set; }

    /// <summary>Fade-out length, in milliseconds.</summary>
    public float FadeOutMs { get; set; }

    /// <summary>
    /// Fade shape applied to both edges.
    /// </summary>
    public FadeCurve Curve { get; set; }

    /// <summary>Reverse the rendered output.</summary>
    public bool Reversed { get; set; }

    /// <summary>Invert the rendered output's polarity.</summary>
    public bool InvertPolarity { get; set; }

    /// <summary>
    /// Pitch shift in semitones. 0 = unshifted.
    /// </summary>
    public float PitchSemitones { get; set; }

    /// <summary>
    /// A field-by-field copy is enough here: the bands and Dynamics are structs, so the copy gets
    /// its own values. Any property added later must be added here as well, or clones will quietly
    /// fall back to its default.
    /// </summary>
    public ClipProcessing Clone() => new()
    {
        Band1 = Band1,
        Band2 = Band2,
        Band3 = Band3,
        HighPassHz = HighPassHz,
        LowPassHz = LowPassHz,
        FilterResonanceDb = FilterResonanceDb,
        Dynamics = Dynamics,
        FadeInMs = FadeInMs,
        FadeOutMs = FadeOutMs,
        Curve = Curve,
        Reversed = Reversed,
        InvertPolarity = InvertPolarity,
        PitchSemitones = PitchSemitones,
    };
}
