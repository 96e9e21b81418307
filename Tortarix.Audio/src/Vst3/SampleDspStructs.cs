namespace Tortarix.Audio.Vst3;

/// <summary>Physical EQ band mirroring <c>EqBand</c> in <c>ISampleDspHost.h</c>.</summary>
public struct EqBand
{
    /// <summary>
    /// The field order and float types must match the native header.
    /// </summary>
    public float Freq;
    public float Bw;
    public float Gain;
}

/// <summary>Clip dynamics parameters mirroring <c>ClipDynamics</c> in <c>ISampleDspHost.h</c>.</summary>
public struct ClipDynamicsParams
{
    /// <summary>
    /// The field order must match the native header.
    /// </summary>
    public float GateThresholdDb;
    public float CompThresholdDb;
    public float Ratio;
    public float AttackMs;
    public float ReleaseMs;
    public float KneeDb;
}

/// <summary>Per-playback DSP configuration mirroring <c>ClipPlayParams</c> in <c>ISampleDspHost.h</c>.</summary>
public struct ClipPlayParams
{
    public float Gain;
    /// <summary>
    /// These fields must stay in this order and keep these types, because the struct mirrors the
    /// native layout.
    /// </summary>
    public float FadeInMs;            // 0 = no fade in
    public int Curve;                 // FadeCurve
    public int Reversed;              // 1 = play tail-to-head
    public int InvertPolarity;        // 1/0
    public float PitchRatio;          // 2^(semitones/12), precomputed
    public int EndFrames;             // 0 = through EOF
    public SampleFilter Filter;
    public SampleEq Eq;
    public ClipDynamicsParams Dynamics;
}
