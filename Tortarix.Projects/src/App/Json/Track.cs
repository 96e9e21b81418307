/*
 * Maps track-level settings between sequencer objects and serializable records. ConfigMapper picks
 * a track-config binding from one fixed list, either by the exact runtime type of a config or DTO
 * or by its discriminator name. Its GetDiscriminator and GetTypeForDiscriminator have the delegate
 * shapes that PolymorphicConverter takes. ParameterMapper writes each placement of a track keyed
 * by its Id. On load it rebuilds the placements, applies the matching entry of the separate
 * effects record through EffectChainMapper, and then adds each placement to the track.
 */
using Formatting;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Model;

namespace App.Json;

internal static class ConfigMapper
{
    public static ModelBase? ToTrackConfigDto(ITrackConfig? config)
    {
        if (config is null)
        {
            return null;
        }

        // The lookup is by exact runtime type, so a subclass of a registered config type has no
        // binding and maps to null.
        if (!BindingsByConfigType.TryGetValue(config.GetType(), out ITrackConfigBinding? binding))
        {
            return null;
        }

        return binding.FromTrackConfig(config);
    }

    public static ITrackConfig? FromTrackConfigDto(ModelBase? dto)
    {
        if (dto is null)
        {
            return null;
        }

        if (!BindingsByDtoType.TryGetValue(dto.GetType(), out ITrackConfigBinding? binding))
        {
            return null;
        }

        return binding.ToTrackConfig(dto);
    }

    public static string GetDiscriminator(Type dtoType)
    {
        if (!BindingsByDtoType.TryGetValue(dtoType, out ITrackConfigBinding? binding))
        {
            // An unregistered DTO type throws here, whereas FromTrackConfigDto returns null for
            // the same case.
            throw new InvalidOperationException(StringTable.DecodedString74() + dtoType.Name + StringTable.DecodedString75());
        }

        return binding.Name;
    }

    /// <summary>
    /// An unknown discriminator returns null, which PolymorphicConverter.Read turns into a
    /// JsonException.
    /// </summary>
    public static Type? GetTypeForDiscriminator(string discriminator) =>
        BindingsByDiscriminator.TryGetValue(discriminator, out ITrackConfigBinding? binding)
            ? binding.ValueType
            : null;

    /// <summary>
    /// Bindings must stay declared above the three maps, because static field initializers run in
    /// textual order and the maps would otherwise be built from a null list.
    /// </summary>
    private static readonly IReadOnlyList<ITrackConfigBinding> Bindings =
    [
        new GuitarTrackConfigConverter(),
        new DrumTrackConfigMapper(),
    ];

    /// <summary>
    /// ToDictionary throws on duplicate keys, so each binding needs a distinct ItemType, ValueType
    /// and Name or type initialization fails.
    /// </summary>
    private static readonly Dictionary<Type, ITrackConfigBinding> BindingsByConfigType =
        Bindings.ToDictionary(binding => binding.ItemType);

    private static readonly Dictionary<Type, ITrackConfigBinding> BindingsByDtoType =
        Bindings.ToDictionary(binding => binding.ValueType);

    private static readonly Dictionary<string, ITrackConfigBinding> BindingsByDiscriminator =
        Bindings.ToDictionary(binding => binding.Name);
}

internal static class ParameterMapper
{
    public static Dictionary<string, TrackParameter> ToPlacementDtos(Track track)
    {
        Dictionary<string, TrackParameter> result = [];

        foreach (PatternPlacement placement in track.Placements)
        {
            // A repeated placement Id keeps only the last placement.
            result[placement.Id] = new TrackParameter
            {
                Pattern = PatternAdapterRegistry.ResolveData(placement.Pattern),
                StartTick = placement.StartTick,
                DefaultArticulation = placement.DefaultArticulation?.ToString(),
                ClipLengthTicks = placement.ClipLengthTicks,
            };
        }

        return result;
    }

    public static void ApplyPlacements(Track track, TrackRecord trackData, Arrangement? effectsFile)
    {
        if (trackData.Placements is null)
        {
            return;
        }

        foreach ((string placementId, TrackParameter placementData) in trackData.Placements)
        {
            // A placement with no pattern is skipped, along with any effects stored under its Id.
            if (placementData.Pattern is null)
            {
                continue;
            }

            ITrackPattern pattern = PatternAdapterRegistry.ResolveTrackPattern(placementData.Pattern);
            var placement = new PatternPlacement(pattern, placementData.StartTick)
            {
                Id = placementId,
                DefaultArticulation = ParseArticulation(placementData.DefaultArticulation),
            };
            // The clip length is set only when one was saved; otherwise the placement keeps
            // whatever its constructor gives it.
            if (placementData.ClipLengthTicks is long clipLength)
            {
                placement.SetClipLength(clipLength);
            }

            // Effects are matched by placement Id, and when there is no effects record or no
            // entry, each Apply call receives null and does nothing.
            Track2? effectsOvrd = effectsFile?.Tracks.GetValueOrDefault(placementId);
            EffectChainMapper.ApplyEffectDtos(effectsOvrd?.Effects, placement.Effects);
            if (pattern is Pattern p)
            {
                EffectChainMapper.ApplyOverrideDtos(effectsOvrd?.NoteOverrides, p.EffectLayer);
            }
            EffectChainMapper.ApplyAutomationDtos(effectsOvrd?.AutomationLanes, placement);

            // The placement is added only after its clip length and effects are restored.
            track.AddPlacement(placement);
        }
    }

    internal static Articulation? ParseArticulation(string? text)
    {
        // Null or unrecognised text gives no default articulation rather than an error.
        if (text is not null && Enum.TryParse(text, out Articulation parsed))
        {
            return parsed;
        }

        return null;
    }
}
