/*
 * Maps a drum track config to and from its DTO, under the "DrumTrack" discriminator and the config
 * and DTO types the registry indexes it by. Serialize copies every voice, stores roles and step
 * rates by enum name, and writes null for an empty macro or lane-timing map. Deserialize rebuilds
 * the config, treats a null list as empty and parses names back into enums, with different
 * fallbacks per list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Projects.Serialization.Instruments;
using Tortarix.Projects.Serialization.Instruments.Drums;
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects.Serialization.Instruments.Drums;

internal sealed class DrumTrackConfigSerializer : ITrackConfigSerializer
{
    public string Discriminator => "DrumTrack";
    public Type ConfigType => typeof(DrumTrackConfig);
    public Type DtoType => typeof(DrumTrackDataDto);

    public TrackConfigDto Serialize(ITrackConfig config)
    {
        // The cast throws for any other config type; the registry only hands this method configs
        // whose exact type is DrumTrackConfig.
        DrumTrackConfig drums = (DrumTrackConfig)config;
        return new DrumTrackDataDto(
            Voices: drums.Voices
                .Select(v => new DrumVoiceDto(v.Role.ToString(), v.MidiNote, v.CustomName))
                .ToList(),
            Macros: drums.Macros.Count == 0 ? null : drums.Macros
                .Select(kv => new DrumVoiceMacroDto(kv.Key.ToString(), kv.Value.Tune, kv.Value.Length))
                .ToList(),
            SwingRatio: drums.SwingRatio,
            LaneTiming: drums.LaneTiming.Count == 0 ? null : drums.LaneTiming
                .Where(kv => kv.Value.IsCustom)
                .Select(kv => new DrumLaneTimingDto(
                    kv.Key.ToString(), kv.Value.Length, kv.Value.Rate.ToString()))
                .ToList());
    }

    public ITrackConfig Deserialize(TrackConfigDto dto)
    {
        DrumTrackDataDto d = (DrumTrackDataDto)dto;
        DrumTrackConfig drums = new() { SwingRatio = d.SwingRatio };
        foreach (DrumVoiceDto vdto in d.Voices ?? new List<DrumVoiceDto>())
        {
            // A voice whose role name does not parse is still added, as Snare, so no saved voice
            // is dropped.
            DrumVoiceRole role = Enum.TryParse<DrumVoiceRole>(vdto.Role, out var r)
                ? r : DrumVoiceRole.Snare;
            drums.Voices.Add(new DrumVoice(role, vdto.MidiNote, vdto.CustomName));
        }
        foreach (DrumVoiceMacroDto mdto in d.Macros ?? new List<DrumVoiceMacroDto>())
        {
            // Unlike voices, a macro or lane timing with an unknown role is skipped, and a
            // repeated role replaces the earlier entry through the indexer.
            if (Enum.TryParse<DrumVoiceRole>(mdto.Role, out var role))
                drums.Macros[role] = new DrumVoiceMacros
                {
                    Tune = mdto.Tune,
                    Length = mdto.Length
                };
        }
        foreach (DrumLaneTimingDto tdto in d.LaneTiming ?? new List<DrumLaneTimingDto>())
        {
            if (Enum.TryParse<DrumVoiceRole>(tdto.Role, out var role))
            {
                // Only the rate falls back, to Sixteenth; the stored length is kept as written.
                DrumStepRate rate = Enum.TryParse<DrumStepRate>(tdto.Rate, out var r)
                    ? r : DrumStepRate.Sixteenth;
                drums.LaneTiming[role] = new DrumLaneTiming(tdto.Length, rate);
            }
        }
        return drums;
    }
}
