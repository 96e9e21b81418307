/*
 * Saves and loads audio-clip patterns under the "AudioClip" discriminator. Every clip goes through
 * AudioClipMapper in both directions, and clips are appended back in stored order.
 */
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects.Serialization;

internal sealed class AudioClipSectionSerializer : ISectionSerializer
{
    public string Discriminator => "AudioClip";
    public Type PatternType => typeof(AudioClipPattern);
    public Type DataType    => typeof(AudioClipSectionData);

    public InstrumentSectionData Serialize(ITrackPattern pattern)
    {
        var aw = (AudioClipPattern)pattern;
        var clips = aw.Clips.Select(AudioClipMapper.ToDto).ToList();
        return new AudioClipSectionData(aw.Name, aw.LengthTicks, clips);
    }

    public ITrackPattern Deserialize(InstrumentSectionData data)
    {
        var dto = (AudioClipSectionData)data;
        var aw = new AudioClipPattern(dto.Name, dto.LengthTicks);
        // A missing clip list loads as a pattern with no clips instead of failing.
        foreach (var c in dto.Clips ?? new())
            aw.Clips.Add(AudioClipMapper.FromDto(c));
        return aw;
    }
}
