namespace Tortarix.Audio.Voice;

/// <summary>A recorded take: mono samples at the rate they were captured.</summary>
public sealed class CapturedTake
{
    public float[] Samples { get; init; } = [];
    public double SampleRate { get; init; }

    /// <summary>Audio was dropped while recording, so the take is incomplete.</summary>
    public bool HasGap { get; init; }
}
