/*
 * Holds one serializer per track config kind and indexes the same instances by config type, DTO
 * type and discriminator. Object conversion and the JSON discriminator lookup therefore resolve to
 * one serializer. Lookups use exact runtime types, so a subclass of a registered config or DTO
 * finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Projects.Serialization.Instruments;
using Tortarix.Projects.Serialization.Instruments.Drums;
using Tortarix.Projects.Serialization.Instruments.Guitars;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects.Serialization.Instruments;

internal static class TrackConfigSerializerRegistry
{
    private static readonly IReadOnlyList<ITrackConfigSerializer> Serializers =
    [
        new GuitarTrackConfigSerializer(),
        new DrumTrackConfigSerializer(),
    ];

    /// <summary>
    /// ToDictionary throws during type initialization if two serializers share a config type, DTO
    /// type or discriminator.
    /// </summary>
    private static readonly Dictionary<Type, ITrackConfigSerializer> ByConfigType = Serializers
        .ToDictionary(s => s.ConfigType);
    private static readonly Dictionary<Type, ITrackConfigSerializer> ByDtoType = Serializers
        .ToDictionary(s => s.DtoType);
    private static readonly Dictionary<string, ITrackConfigSerializer> ByDiscriminator = Serializers
        .ToDictionary(s => s.Discriminator);

    /// <summary>
    /// An unregistered config type gives null, the same as a null config, instead of throwing.
    /// </summary>
    public static TrackConfigDto? Serialize(ITrackConfig? config)
        => config is null ? null
            : ByConfigType.TryGetValue(config.GetType(), out var s) ? s.Serialize(config) : null;

    public static ITrackConfig? Deserialize(TrackConfigDto? dto)
        => dto is null ? null
            : ByDtoType.TryGetValue(dto.GetType(), out var s) ? s.Deserialize(dto) : null;

    /// <summary>
    /// Unlike the other lookups, an unknown DTO type throws here instead of returning null.
    /// </summary>
    public static string DiscriminatorForDto(Type dtoType)
        => ByDtoType.TryGetValue(dtoType, out var s) ? s.Discriminator
            : throw new InvalidOperationException(
                $"No track config serializer registered for DTO type {dtoType.Name}.");

    public static Type? DtoTypeForDiscriminator(string discriminator)
        => ByDiscriminator.TryGetValue(discriminator, out var s) ? s.DtoType : null;
}
