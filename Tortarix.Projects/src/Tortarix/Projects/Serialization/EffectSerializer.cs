/*
 * Converts a placement's effect chain, per-note effect overrides and automation lanes between the
 * sequencer model and DTOs in both directions. When saving, an empty collection becomes null so
 * the field can be left out. When loading, null and empty input both mean there is nothing to add.
 * Entries whose slot name does not parse as an AudioEffectSlot are dropped, and parameter values
 * that are not FloatEffectValue are ignored. BuildTrackEffectsFile calls the three serializers for
 * each placement and keys the results by placement Id, which PlacementSerializer.Populate later
 * uses to find them again.
 */
using Tortarix.Core.Effects;
using Tortarix.Projects.Serialization.Effects;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Model;
using Pattern = Tortarix.Sequencer.Model.Pattern;

namespace Tortarix.Projects.Serialization;

internal static class EffectSerializer
{
    public static List<AudioEffectDto>? SerializeChain(EffectChain chain)
    {
        // Null instead of an empty list lets the field be omitted, and DeserializeChain accepts
        // either one.
        if (chain.Count == 0) return null;

        return chain.Effects.Select(SerializeEffect).ToList();
    }

    public static void DeserializeChain(List<AudioEffectDto>? dtos, EffectChain chain)
    {
        // Loaded effects are appended to whatever the chain already holds; nothing is cleared
        // first.
        if (dtos is not {Count: > 0}) return;

        foreach (var dto in dtos)
        {
            var settings = DeserializeEffect(dto);
            // A null result means the slot name was unknown, so only that effect is skipped and
            // the others keep their order.
            if (settings is not null)
                chain.Add(settings);
        }
    }

    private static AudioEffectDto SerializeEffect(AudioEffectSettings settings)
    {
        // Each float is wrapped in FloatEffectValue. The cast types the dictionary's values as the
        // base EffectValue that the DTO expects.
        var parameters = settings.Parameters.ToDictionary(kv => kv.Key, kv => (EffectValue)new FloatEffectValue(kv.Value));

        return new AudioEffectDto(settings.Slot.ToString(), settings.Enabled, settings.PresetName,
            parameters.Count > 0 ? parameters : null);
    }

    private static AudioEffectSettings? DeserializeEffect(AudioEffectDto dto)
    {
        if (!Enum.TryParse<AudioEffectSlot>(dto.Slot, out var slot))
            return null;

        var parameters = new Dictionary<string, float>();
        // Only float values survive. Any other EffectValue kind is silently left out of the loaded
        // parameters.
        if (dto.Parameters is not null)
            foreach (var (name, value) in dto.Parameters)
                if (value is FloatEffectValue fv)
                    parameters[name] = fv.Value;

        // A missing preset name is loaded as an empty string, so PresetName is never null after
        // loading.
        return new AudioEffectSettings
        {
            Slot = slot,
            Enabled = dto.Enabled,
            PresetName = dto.PresetName ?? "",
            Parameters = parameters
        };
    }

    public static Dictionary<int, List<NoteEffectOverrideDto>>? SerializeNoteOverrides(EffectLayer effectLayer)
    {
        if (!effectLayer.HasNoteOverrides) return null;

        var result = new Dictionary<int, List<NoteEffectOverrideDto>>();
        // Result keys are note indices. Each list keeps the order that GetOverrides returns.
        foreach (var noteIndex in effectLayer.OverrideNoteIndices)
        {
            var overrides = effectLayer.GetOverrides(noteIndex);
            result[noteIndex] = overrides.Select(o =>
            {
                // Uses the same float wrapping as SerializeEffect, and an empty parameter set is
                // stored as null.
                var parameters = o.Parameters.ToDictionary(kv => kv.Key, kv => (EffectValue)new FloatEffectValue(kv.Value));

                return new NoteEffectOverrideDto(o.Slot.ToString(), o.Enabled, o.PresetName,
                    parameters.Count > 0 ? parameters : null);
            }).ToList();
        }

        return result;
    }

    public static void DeserializeNoteOverrides(
        Dictionary<int, List<NoteEffectOverrideDto>>? dtos, EffectLayer effectLayer)
    {
        if (dtos is null) return;

        foreach (var (noteIndex, overrides) in dtos)
        foreach (var dto in overrides)
        {
            // An unparseable slot skips only this override. Other overrides for the same note
            // still load.
            if (!Enum.TryParse<AudioEffectSlot>(dto.Slot, out var slot)) continue;

            var parameters = new Dictionary<string, float>();
            if (dto.Parameters is not null)
                foreach (var (name, value) in dto.Parameters)
                    if (value is FloatEffectValue fv)
                        parameters[name] = fv.Value;

            effectLayer.AddOverride(noteIndex, new NoteEffectOverride
            {
                Slot = slot, Enabled = dto.Enabled, PresetName = dto.PresetName ?? "", Parameters = parameters
            });
        }
    }

    public static List<AutomationLaneDto>? SerializeAutomationLanes(List<AutomationLane> lanes)
    {
        // Null is returned only for an empty input. If every lane has no points, the result is an
        // empty list instead, and BuildTrackEffectsFile still counts that as content.
        if (lanes.Count == 0) return null;

        // Mode is written only when it is not Linear, so a null mode in the file means Linear.
        return lanes.Where(l => l.Points.Count > 0).Select(l => new AutomationLaneDto(
            l.Slot.ToString(), l.ParameterName,
            l.Points.Select(
                p => new AutomationPointDto(p.Tick, p.Value, p.Mode != InterpolationMode.Linear ? p.Mode.ToString() : null))
                .ToList())).ToList();
    }

    public static void DeserializeAutomationLanes(List<AutomationLaneDto>? dtos, PatternPlacement placement)
    {
        if (dtos is null) return;

        foreach (var dto in dtos)
        {
            if (!Enum.TryParse<AudioEffectSlot>(dto.Slot, out var slot)) continue;

            var lane = new AutomationLane {Slot = slot, ParameterName = dto.Parameter};
            foreach (var point in dto.Points)
            {
                // A missing or unparseable mode falls back to Linear, which mirrors how
                // serialization omits Linear.
                var mode = InterpolationMode.Linear;
                if (point.Mode is not null && Enum.TryParse<InterpolationMode>(point.Mode, out var parsed))
                    mode = parsed;
                lane.AddPoint(new AutomationPoint(point.Tick, point.Value, mode));
            }

            placement.AutomationLanes.Add(lane);
        }
    }

    public static TrackEffectsFileDto? BuildTrackEffectsFile(Tortarix.Sequencer.Model.Track track)
    {
        var sectionEffects = new Dictionary<string, SectionEffectsDto>();

        foreach (var placement in track.Placements)
        {
            var effects = SerializeChain(placement.Effects);
            // Note overrides are read only when the pattern is the sequencer's Pattern type; other
            // pattern kinds contribute none.
            var noteOverrides = placement.Pattern is Pattern p ? SerializeNoteOverrides(p.EffectLayer) : null;
            var automation = SerializeAutomationLanes(placement.AutomationLanes);

            // A placement with no effects, no overrides and no automation gets no entry, and a
            // track with no entries yields null instead of an empty file.
            if (effects is not null || noteOverrides is not null || automation is not null)
            {
                sectionEffects[placement.Id] = new SectionEffectsDto(effects, noteOverrides, automation);
            }
        }

        return sectionEffects.Count > 0 ? new TrackEffectsFileDto(sectionEffects) : null;
    }
}
