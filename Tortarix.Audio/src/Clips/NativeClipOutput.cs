/*
 * Plays audio clips by forwarding track and clip ids to the native host and converting the managed
 * ClipPlayback settings into a native ClipPlayParams struct each time a clip starts. The struct is
 * assembled from separate filter, EQ and dynamics builders. The start offset is passed separately
 * from the struct. Stopping passes the fade length and curve straight through, with the curve cast
 * to an int.
 */
using Tortarix.Audio.Vst3;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;

namespace Tortarix.Audio.Clips;

/// <summary>
/// Plays audio clips on the native mixer, translating clip playback settings into the native
/// parameter structs.
/// </summary>
internal sealed class NativeClipOutput : IAudioClipOutput
{
    private INativeHost _host;
    /// <summary>
    /// Filter type codes for the two SampleFilter stages: the first stage is a two-pole high-pass
    /// and the second a two-pole low-pass.
    /// </summary>
    private const int HpfTwoPole = 2, LpfTwoPole = 0;

    public NativeClipOutput(INativeHost host) => _host = host;

    public int LoadClip(string path) => _host.LoadClip(path);

    public void StartClip(int trackId, int clipId, in ClipPlayback playback)
    {
        var nativeParams = ToNativeParams(in playback);
        _host.PlayClip(trackId, clipId, playback.OffsetFrames, ref nativeParams);
    }

    public void StopClip(int trackId, int clipId, float fadeMs, FadeCurve curve) =>
        _host.StopClip(trackId, clipId, fadeMs, (int)curve);

    public void StopAllClips() => _host.StopAllClips();

    /// <summary>
    /// PitchRatio turns semitones into a playback-rate multiplier, 2^(semitones/12): +12 gives 2.0,
    /// -12 gives 0.5 and 0 gives 1.0. Booleans become 1 or 0 for the native int fields.
    /// </summary>
    private static ClipPlayParams ToNativeParams(in ClipPlayback pb) => new ClipPlayParams
    {
        Gain = pb.Gain,
        FadeInMs = pb.FadeInMs,
        Curve = (int)pb.Curve,
        Reversed = pb.Reversed ? 1 : 0,
        InvertPolarity = pb.InvertPolarity ? 1 : 0,
        PitchRatio = MathF.Pow(2f, pb.PitchSemitones / 12f),
        EndFrames = pb.EndFrames,
        Filter = BuildFilter(in pb),
        Eq = BuildEq(in pb),
        Dynamics = BuildDynamics(pb.Dynamics),
    };

    /// <summary>
    /// Both filter stages take the same FilterResonanceDb value.
    /// </summary>
    private static SampleFilter BuildFilter(in ClipPlayback pb) => new SampleFilter
    {
        Type = HpfTwoPole,
        CutoffHz = pb.HighPassHz,
        ResonanceDb = pb.FilterResonanceDb,
        Type2 = LpfTwoPole,
        CutoffHz2 = pb.LowPassHz,
        ResonanceDb2 = pb.FilterResonanceDb,
    };

    private static SampleEq BuildEq(in ClipPlayback pb) => new SampleEq
    {
        Band1 = ToBand(pb.Band1),
        Band2 = ToBand(pb.Band2),
        Band3 = ToBand(pb.Band3),
    };

    private static EqBand ToBand(ClipEqBand b) => new EqBand
    {
        Freq = b.FreqHz,
        Bw = b.BandwidthOctaves,
        Gain = b.GainDb,
    };

    private static ClipDynamicsParams BuildDynamics(ClipDynamics d) => new ClipDynamicsParams
    {
        GateThresholdDb = d.GateThresholdDb,
        CompThresholdDb = d.CompThresholdDb,
        Ratio = d.Ratio,
        AttackMs = d.AttackMs,
        ReleaseMs = d.ReleaseMs,
        KneeDb = d.KneeDb,
    };

    /// <summary>
    /// Explicit interface implementation that forwards to the public StartClip.
    /// </summary>
    void IAudioClipOutput.StartClip(int trackId, int clipId, in ClipPlayback playback) =>
        StartClip(trackId, clipId, in playback);
}
