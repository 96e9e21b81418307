using Tortarix.Projects.Serialization.TrackSections.Data;

namespace Tortarix.Projects.Serialization.Instruments.Drums;

/// <summary>A drum track's kit, macros, swing and custom lane timings.</summary>
internal record DrumTrackDataDto(
    List<DrumVoiceDto>? Voices,
    List<DrumVoiceMacroDto>? Macros,
    float SwingRatio,
    List<DrumLaneTimingDto>? LaneTiming) : TrackConfigDto;

/// <summary>A lane's own step count and rate.</summary>
internal record DrumLaneTimingDto(string Role, int Length, string Rate);
