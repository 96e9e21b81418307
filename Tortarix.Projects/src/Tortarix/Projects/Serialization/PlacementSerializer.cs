/*
 * Saves a track's placements as section DTOs keyed by placement Id, and rebuilds placements from
 * those sections together with their effects. For each section, Populate deserializes the pattern
 * and builds a placement with its start tick, articulation and optional clip length. It then loads
 * the effect chain, the note overrides (only for Pattern instances) and the automation lanes, and
 * finally adds the placement to the track. Effects are matched to a section by the same Id that
 * BuildPlacementMap used as the key.
 */
using Tortarix.Projects.Serialization.TrackSections;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using System.Collections.Generic;
using System;

namespace Tortarix.Projects.Serialization;

internal static class PlacementSerializer
{
    public static Dictionary<string, TrackSectionDto>? BuildPlacementMap(Tortarix.Sequencer.Model.Track track)
    {
        var sections = new Dictionary<string, TrackSectionDto>();

        foreach (var placement in track.Placements)
        {
            // If two placements share an Id, the later one overwrites the earlier entry.
            sections[placement.Id] = new TrackSectionDto
            {
                Data = SectionSerializerRegistry.Serialize(placement.Pattern),
                StartTick = placement.StartTick,
                DefaultArticulation = placement.DefaultArticulation?.ToString(),
                ClipLengthTicks = placement.ClipLengthTicks
            };
        }

        return sections;
    }

    public static void Populate(
        Tortarix.Sequencer.Model.Track track, TrackFileDto trackFile, Serialization.Effects.TrackEffectsFileDto? effectsFile)
    {
        if (trackFile.Sections is null) return;

        foreach (var (sectionId, sectionDto) in trackFile.Sections)
        {
            // A section without pattern data is skipped entirely, including any effects stored
            // under its Id.
            if (sectionDto.Data == null)
                continue;

            var pattern = SectionSerializerRegistry.Deserialize(sectionDto.Data);
            var placement = new PatternPlacement(pattern, sectionDto.StartTick)
            {
                Id = sectionId, DefaultArticulation = ParseArticulation(sectionDto.DefaultArticulation)
            };

            // The clip length is applied only when one was saved; otherwise the placement keeps
            // whatever the constructor set.
            if (sectionDto.ClipLengthTicks is { } cl)
                placement.SetClipLength(cl);

            // A missing effects file or a missing entry for this section gives null DTOs, which
            // each EffectSerializer loader treats as nothing to add.
            var effectsDto = effectsFile?.Sections.GetValueOrDefault(sectionId);

            EffectSerializer.DeserializeChain(effectsDto?.Effects, placement.Effects);

            if (pattern is Pattern p)
                EffectSerializer.DeserializeNoteOverrides(effectsDto?.NoteOverrides, p.EffectLayer);

            EffectSerializer.DeserializeAutomationLanes(effectsDto?.AutomationLanes, placement);

            track.AddPlacement(placement);
        }
    }

    /// <summary>
    /// Null or unrecognised names return null rather than throwing.
    /// </summary>
    internal static Articulation? ParseArticulation(string? name) =>
        name is not null && Enum.TryParse<Articulation>(name, out var art) ? art : null;
}
