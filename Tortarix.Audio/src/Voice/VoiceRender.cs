namespace Tortarix.Audio.Voice;

/// <summary>The rendered voice: one sample array per channel.</summary>
public sealed class VoiceRender
{
    public IReadOnlyList<float[]> Channels { get; init; } = [];
    public double SampleRate { get; init; }
}
