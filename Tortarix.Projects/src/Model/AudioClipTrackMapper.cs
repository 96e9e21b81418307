/*
 * Binds the AudioClip track type to ClipSequence documents, mapping each clip through ClipMapper
 * in both directions.
 */
using App.Json;
using Tortarix.Sequencer.Model;

namespace Model;

/// <summary>
/// Mapper for audio clip track-specific DTOs.
/// </summary>
internal sealed class AudioClipTrackMapper : ITrackPatternBinding
{
    public string Name => "AudioClip";
    public Type ModelType => typeof(AudioClipPattern);
    public Type ValueType => typeof(ClipSequence);

    public Node FromTrackPattern(ITrackPattern pattern)
    {
        // Throws InvalidCastException if handed any other pattern type.
        var p = (AudioClipPattern)pattern;
        var clips = p.Clips.Select(ClipMapper.ToDto).ToList();
        return new ClipSequence(p.Name, p.LengthTicks, clips);
    }

    public ITrackPattern? ToTrackPattern(Node dto)
    {
        var d = (ClipSequence)dto;
        var pattern = new AudioClipPattern(d.Name, d.Tick);
        // A null clip list yields an empty pattern instead of failing.
        foreach (var clipDto in d.Clips ?? [])
            pattern.Clips.Add(ClipMapper.ToAudioClip(clipDto));
        return pattern;
    }
}
