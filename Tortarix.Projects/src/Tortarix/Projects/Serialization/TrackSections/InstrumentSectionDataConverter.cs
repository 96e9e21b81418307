using System.Text.Json;
using System.Text.Json.Serialization;
using Tortarix.Projects.Serialization.TrackSections.Data;

namespace Tortarix.Projects.Serialization.TrackSections;

/// <summary>
/// Reads and writes a section's data under its "type" discriminator, as the converter the
/// serializer options register does.
/// </summary>
internal sealed class InstrumentSectionDataConverter : JsonConverter<InstrumentSectionData>
{
    private static readonly DiscriminatedJsonConverter<InstrumentSectionData> Inner =
        new(SectionSerializerRegistry.DiscriminatorForData, SectionSerializerRegistry.DataTypeForDiscriminator);

    public override InstrumentSectionData? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Inner.Read(ref reader, typeToConvert, options);

    public override void Write(Utf8JsonWriter writer, InstrumentSectionData value, JsonSerializerOptions options) =>
        Inner.Write(writer, value, options);
}
