using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Playback;

/// <summary>
/// Everything one playback of an audio clip needs, flattened from the clip and its processing so
/// the output can hand it to the engine as it is.
/// </summary>
public readonly struct ClipPlayback
{
    /// <summary>WAV frames skipped at the start.</summary>
    public int OffsetFrames { get; init; }

    /// <summary>WAV frames cut from the end; 0 plays through the end of the file.</summary>
    public int EndFrames { get; init; }

    public float Gain { get; init; }
    public float FadeInMs { get; init; }
    public FadeCurve Curve { get; init; }
    public bool Reversed { get; init; }
    public bool InvertPolarity { get; init; }
    public float PitchSemitones { get; init; }
    public float HighPassHz { get; init; }
    public float LowPassHz { get; init; }
    public float FilterResonanceDb { get; init; }
    public ClipEqBand Band1 { get; init; }
    public ClipEqBand Band2 { get; init; }
    public ClipEqBand Band3 { get; init; }
    public ClipDynamics Dynamics { get; init; }

    /// <summary>
    /// A clip without processing plays with a fresh <see cref="ClipProcessing"/>: flat EQ, no
    /// filters or fades, <see cref="ClipDynamics.None"/>. A trim end of -1 (not trimmed) becomes 0.
    /// </summary>
    public static ClipPlayback From(AudioClip clip, int trimStartFrames, int trimEndFrames)
    {
        var p = clip.Processing ?? new ClipProcessing();
        return new ClipPlayback
        {
            OffsetFrames = trimStartFrames,
            EndFrames = Math.Max(0, trimEndFrames),
            Gain = clip.Gain,
            FadeInMs = p.FadeInMs,
            Curve = p.Curve,
            Reversed = p.Reversed,
            InvertPolarity = p.InvertPolarity,
            PitchSemitones = p.PitchSemitones,
            HighPassHz = p.HighPassHz,
            LowPassHz = p.LowPassHz,
            FilterResonanceDb = p.FilterResonanceDb,
            Band1 = p.Band1,
            Band2 = p.Band2,
            Band3 = p.Band3,
            Dynamics = p.Dynamics,
        };
    }
}
