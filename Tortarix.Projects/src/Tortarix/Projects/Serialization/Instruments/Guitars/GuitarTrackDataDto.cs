using Tortarix.Projects.Serialization.TrackSections.Data;

namespace Tortarix.Projects.Serialization.Instruments.Guitars;

/// <summary>
/// Serialized guitar track entry inside <c>project.json</c> → <c>Instruments[i].TrackConfig</c>.
/// </summary>
internal record GuitarTrackDataDto(
    StrumPatternDto? StrumPattern = null,
    string PreferredVoicing = "Open",
    int StrumFanOutTicks = 6,
    bool FretNoiseEnabled = false,
    int OctaveOffset = 0,
    bool WahEnabled = false,
    string WahTriggers = "None")
    : TrackConfigDto;
