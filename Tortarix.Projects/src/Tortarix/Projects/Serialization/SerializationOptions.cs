using System.Text.Json;
using Tortarix.Projects.Serialization.Instruments;
using Tortarix.Projects.Serialization.TrackSections.Data;

namespace Tortarix.Projects.Serialization;

/// <summary>
/// Provides the shared, configured <see cref="JsonSerializerOptions"/> for project serialization.
/// </summary>
/// <remarks>
/// Section and track-config polymorphism is resolved generically by <see cref="DiscriminatedJsonConverter{TBase}"/>.
/// A single static instance is shared by every call.
/// </remarks>
internal static class SerializationOptions
{
    /// <summary>
    /// Both converters map a stored discriminator string to a concrete type, so every section and
    /// track-config type needs a registry entry to round-trip.
    /// </summary>
    private static JsonSerializerOptions Build() => new()
    {
        WriteIndented = true,
        Converters =
        {
            new DiscriminatedJsonConverter<InstrumentSectionData>(
                SectionSerializerRegistry.DiscriminatorForData, SectionSerializerRegistry.DataTypeForDiscriminator),
            new DiscriminatedJsonConverter<TrackConfigDto>(
                TrackConfigSerializerRegistry.DiscriminatorForDto, TrackConfigSerializerRegistry.DtoTypeForDiscriminator),
        },
    };

    /// <summary>
    /// Built once on first use of the class; callers share it and must not change it afterwards.
    /// </summary>
    public static readonly JsonSerializerOptions Default = Build();
}
