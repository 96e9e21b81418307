/*
 * Converts a guitar track's settings to a flat data record and back. Serialize writes both enum
 * settings as names and hands the optional strum pattern to StrumPatternSerializer, keeping a
 * missing pattern as null. Deserialize reverses this, and the other number and on/off settings are
 * copied across unchanged.
 */
using System;
using Tortarix.Projects.Serialization.Instruments;
using Tortarix.Projects.Serialization.Instruments.Guitars;
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Guitar;

namespace Tortarix.Projects.Serialization.Instruments.Guitars;

/// <summary>
/// Maps GuitarTrackConfig to and from GuitarTrackDataDto under the stored discriminator
/// "GuitarTrack".
/// </summary>
internal sealed class GuitarTrackConfigSerializer : ITrackConfigSerializer
{
    public string Discriminator => "GuitarTrack";
    public Type ConfigType => typeof(GuitarTrackConfig);
    public Type DtoType => typeof(GuitarTrackDataDto);

    public TrackConfigDto Serialize(ITrackConfig config)
    {
        // The direct cast throws InvalidCastException for any other config type, so callers must
        // only pass configs matching ConfigType.
        GuitarTrackConfig g = (GuitarTrackConfig)config;
        // ToString writes each enum by name, for example VoicingStyle.Open as "Open", which
        // Deserialize's TryParse reads back as the same value.
        return new GuitarTrackDataDto(
            StrumPattern: g.StrumPattern is { } p ? StrumPatternSerializer.ToDto(p) : null,
            PreferredVoicing: g.PreferredVoicing.ToString(),
            StrumFanOutTicks: g.StrumFanOutTicks,
            FretNoiseEnabled: g.FretNoiseEnabled,
            OctaveOffset: g.OctaveOffset,
            WahEnabled: g.WahEnabled,
            WahTriggers: g.WahTriggers.ToString());
    }

    public ITrackConfig Deserialize(TrackConfigDto dto)
    {
        // As in Serialize, the cast requires a record of DtoType, or it throws
        // InvalidCastException.
        GuitarTrackDataDto d = (GuitarTrackDataDto)dto;
        // Enum values are stored by name; an unreadable voicing falls back to Open and unreadable
        // wah triggers to None, so loading never fails on these fields.
        VoicingStyle voicing = Enum.TryParse<VoicingStyle>(d.PreferredVoicing, out var v)
            ? v : VoicingStyle.Open;
        WahTriggerTechniques trig = Enum.TryParse<WahTriggerTechniques>(d.WahTriggers, out var w)
            ? w : WahTriggerTechniques.None;
        return new GuitarTrackConfig
        {
            StrumPattern = d.StrumPattern is { } sp ? StrumPatternSerializer.FromDto(sp) : null,
            PreferredVoicing = voicing,
            StrumFanOutTicks = d.StrumFanOutTicks,
            FretNoiseEnabled = d.FretNoiseEnabled,
            OctaveOffset = d.OctaveOffset,
            WahEnabled = d.WahEnabled,
            WahTriggers = trig
        };
    }
}
