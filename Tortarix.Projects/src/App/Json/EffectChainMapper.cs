/*
 * Converts a placement's effect chain, a pattern's per-note effect overrides and a placement's
 * automation lanes between the sequencer's in-memory types and their serializable records, in both
 * directions. Each To* method returns null for an empty source so the field can be left out, and
 * each Apply* method treats null as nothing to restore and adds into the target it is given. Slots
 * and interpolation modes travel as enum member names, and parameter floats travel wrapped in
 * Intensity. ToPlacementEffectsDto bundles all three per placement, keyed by placement Id, and
 * ParameterMapper.ApplyPlacements uses that Id to match them back.
 */
using App.Migrations;
using Formatting;
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Model;
using Model;
using AutomationLane = Tortarix.Core.Effects.AutomationLane;
using AutomationPoint = Tortarix.Core.Effects.AutomationPoint;

namespace App.Json;

internal static class EffectChainMapper
{
    /// <summary>
    /// Convert an in-memory <see cref="EffectChain"/> to its DTO form. Returns
    /// null when there is nothing to serialize so the field can be omitted
    /// from JSON output.
    /// </summary>
    public static List<ProfileDefinition>? ToEffectDtos(EffectChain chain)
    {
        // An empty chain produces null rather than an empty list, so ToPlacementEffectsDto can
        // treat the placement as having no chain effects.
        if (chain.Count == 0)
        {
            return null;
        }

        // The list follows the order of chain.Effects, and ApplyEffectDtos adds entries back in
        // list order, so chain order survives a round trip.
        return [.. chain.Effects.Select(ToEffectDto)];
    }

    /// <summary>
    /// Restore an <see cref="EffectChain"/> from its DTO form. No-op when
    /// <paramref name="dtos"/> is null. Entries with unknown slot or parameter
    /// values are skipped (forward compatibility).
    /// </summary>
    public static void ApplyEffectDtos(List<ProfileDefinition>? dtos, EffectChain chain)
    {
        if (dtos is null || dtos.Count <= 0)
        {
            return;
        }

        foreach (ProfileDefinition dto in dtos)
        {
            // An entry whose slot name does not parse yields null and is dropped, and the
            // remaining entries still load; nothing here clears the chain before adding.
            AudioEffectSettings? settings = FromEffectDto(dto);
            if (settings is not null)
            {
                chain.Add(settings);
            }
        }
    }

    private static ProfileDefinition ToEffectDto(AudioEffectSettings settings)
    {
        // Each float is wrapped in an Intensity so the map can hold the Effect base type, and
        // FromEffectDto only unwraps Intensity values.
        Dictionary<string, Effect> parameters = settings.Parameters.ToDictionary(kv => kv.Key, kv => (Effect)new Intensity(kv.Value));
        // An empty parameter map is written as null, and FromEffectDto turns a null map into an
        // empty dictionary, so both shapes load the same way.
        return new ProfileDefinition(settings.Slot.ToString(), settings.Enabled, settings.PresetName, parameters.Count > 0 ? parameters : null);
    }

    private static AudioEffectSettings? FromEffectDto(ProfileDefinition dto)
    {
        // Enum.TryParse without ignoreCase is case-sensitive, so the name must match the member as
        // Slot.ToString() wrote it; numeric text is also accepted.
        if (!Enum.TryParse(dto.Name, out AudioEffectSlot slot))
        {
            return null;
        }

        var parameters = new Dictionary<string, float>();
        if (dto.Parameters is not null)
        {
            foreach ((string key, Effect value) in dto.Parameters)
            {
                if (value is Intensity intensity)
                {
                    // Values of any other Effect type are ignored, and the stored float is
                    // whatever Duplicate returns for the Intensity.
                    parameters[key] = intensity.Duplicate();
                }

                // Unknown JSON shapes (forward compat) are skipped.
            }
        }

        // A missing preset name falls back to a string-table value instead of staying null.
        return new AudioEffectSettings
        {
            Slot = slot,
            Enabled = dto.Enabled,
            PresetName = dto.PresetName ?? StringTable.DecodedString87(),
            Parameters = parameters,
        };
    }

    /// <summary>
    /// Convert an in-memory <see cref="EffectLayer"/> to its DTO form. Returns
    /// null when the layer has no overrides so the field can be omitted from
    /// the JSON output.
    /// </summary>
    public static Dictionary<int, List<Instrument>>? ToOverrideDtos(EffectLayer layer)
    {
        // HasNoteOverrides gates the whole map, so a layer without overrides yields null and the
        // field is omitted.
        if (!layer.HasNoteOverrides)
        {
            return null;
        }

        var result = new Dictionary<int, List<Instrument>>();
        foreach (int noteIndex in layer.OverrideNoteIndices)
        {
            IReadOnlyList<NoteEffectOverride> overrides = layer.GetOverrides(noteIndex);
            // Each note index keeps its overrides in the order GetOverrides returns them, and
            // ApplyOverrideDtos re-adds them per index in that same order.
            result[noteIndex] = [.. overrides.Select(ToOverrideDto)];
        }

        return result;
    }

    /// <summary>
    /// Restore an <see cref="EffectLayer"/> from its DTO form. No-op when
    /// <paramref name="dtos"/> is null. Entries with unknown slot or parameter
    /// values are skipped (forward compatibility).
    /// </summary>
    public static void ApplyOverrideDtos(Dictionary<int, List<Instrument>>? dtos, EffectLayer layer)
    {
        if (dtos is null)
        {
            return;
        }

        foreach ((int noteIndex, List<Instrument> dtoList) in dtos)
        {
            foreach (Instrument dto in dtoList)
            {
                // A bad slot name skips only that one override; other overrides for the same note
                // index still load.
                if (!Enum.TryParse(dto.Name, out AudioEffectSlot slot))
                {
                    continue;
                }

                // Parameters are rebuilt with the same rules as FromEffectDto: a null map gives an
                // empty dictionary and only Intensity values are kept.
                var parameters = new Dictionary<string, float>();
                if (dto.Parameters is not null)
                {
                    foreach ((string key, Effect value) in dto.Parameters)
                    {
                        if (value is Intensity intensity)
                        {
                            parameters[key] = intensity.Duplicate();
                        }

                        // Unknown JSON shapes (forward compat) are skipped.
                    }
                }

                // Overrides are appended to the layer passed in; nothing here clears it first.
                layer.AddOverride(noteIndex, new NoteEffectOverride
                {
                    Slot = slot,
                    Enabled = dto.IsEnabled,
                    PresetName = dto.PresetName ?? StringTable.DecodedString87(),
                    Parameters = parameters,
                });
            }
        }
    }

    /// <summary>
    /// Mirrors ToEffectDto: parameters are wrapped as Intensity, an empty map is written as null,
    /// and the slot is written by member name.
    /// </summary>
    private static Instrument ToOverrideDto(NoteEffectOverride ovrd)
    {
        Dictionary<string, Effect> parameters = ovrd.Parameters.ToDictionary(kv => kv.Key, kv => (Effect)new Intensity(kv.Value));
        return new Instrument(ovrd.Slot.ToString(), ovrd.Enabled, ovrd.PresetName, parameters.Count > 0 ? parameters : null);
    }

    public static List<Model.AutomationLane>? ToAutomationDtos(List<AutomationLane> automLanes)
    {
        // Only an empty list yields null; a list whose lanes all lack points yields an empty,
        // non-null list.
        if (automLanes.Count == 0)
        {
            return null;
        }

        // Lanes with no points are dropped, so three lanes of which one is empty serialize as two.
        return [.. automLanes.Where(lane => lane.Points.Count > 0).Select(ToAutomationLaneDto)];
    }

    public static void ApplyAutomationDtos(List<Model.AutomationLane>? dtos, PatternPlacement placement)
    {
        if (dtos is null)
        {
            return;
        }

        foreach (Model.AutomationLane dto in dtos)
        {
            if (!Enum.TryParse(dto.Name, out AudioEffectSlot slot))
            {
                continue;
            }

            var lane = new AutomationLane
            {
                Slot = slot,
                ParameterName = dto.ParameterId,
            };

            foreach (Model.AutomationPoint ptDto in dto.Points)
            {
                // A null or unrecognised curve name restores as Step, matching
                // ToAutomationLaneDto, which writes Step as null; any other mode round-trips by
                // its name.
                InterpolationMode mode = ptDto.Curve is not null && Enum.TryParse(ptDto.Curve, out InterpolationMode modeAsEnum)
                    ? modeAsEnum
                    : InterpolationMode.Step;
                lane.AddPoint(new AutomationPoint(ptDto.Tick, ptDto.Value, mode));
            }

            // Each rebuilt lane is appended to the placement's existing lane list.
            placement.AutomationLanes.Add(lane);
        }
    }

    private static Model.AutomationLane ToAutomationLaneDto(AutomationLane lane)
    {
        // Step is written as a null curve and every other mode by its enum name.
        List<Model.AutomationPoint> points = [.. lane.Points.Select(pt =>
            new Model.AutomationPoint(pt.Tick, pt.Value,
                pt.Mode != InterpolationMode.Step ? pt.Mode.ToString() : null))];
        return new Model.AutomationLane(lane.Slot.ToString(), lane.ParameterName, points);
    }

    public static Arrangement? ToPlacementEffectsDto(Track track)
    {
        var result = new Dictionary<string, Track2>();
        foreach (PatternPlacement placement in track.Placements)
        {
            List<ProfileDefinition>? effects = ToEffectDtos(placement.Effects);
            // Note overrides live on the pattern's EffectLayer rather than on the placement, and
            // only a concrete Pattern has one, so other pattern kinds contribute none.
            Dictionary<int, List<Instrument>>? noteOverrides = placement.Pattern is Pattern pattern
                ? ToOverrideDtos(pattern.EffectLayer)
                : null;
            List<Model.AutomationLane>? lanes = ToAutomationDtos(placement.AutomationLanes);
            // A placement is recorded only when at least one of its three parts is non-null, and
            // because the result is keyed by Id, a repeated Id keeps the last placement.
            if (effects is not null || noteOverrides is not null || lanes is not null)
            {
                result[placement.Id] = new Track2(effects, noteOverrides, lanes);
            }
        }

        // Returns null when no placement contributed, so the whole value can be omitted.
        if (result.Count <= 0)
        {
            return null;
        }

        return new Arrangement(result);
    }
}
