/*
 * Serializes a class hierarchy rooted at T as JSON objects that carry a type discriminator
 * property alongside the value's own properties. Two delegates supplied at construction map a
 * runtime type to its discriminator and a discriminator back to a concrete type. Writing uses the
 * first delegate and reading uses the second, and both hand the real work to JsonSerializer with
 * the same options and the concrete type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Formatting;

namespace App.Json;

internal sealed class PolymorphicConverter<T> : JsonConverter<T>
    where T : class
{
    private const string TypeDiscriminatorProperty = "type";

    private readonly Func<Type, string> _discriminatorForType;
    private readonly Func<string, Type?> _typeForDiscriminator;

    public PolymorphicConverter(Func<Type, string> discriminatorForType, Func<string, Type?> typeForDiscriminator)
    {
        _discriminatorForType = discriminatorForType;
        _typeForDiscriminator = typeForDiscriminator;
    }

    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        JsonElement root = document.RootElement;

        // Throws when the discriminator property is missing or JSON null.
        if (!root.TryGetProperty(StringTable.DecodedString76(), out JsonElement discriminatorElement)
            || discriminatorElement.GetString() is not string discriminator)
        {
            throw new JsonException($"{StringTable.DecodedString77()}{StringTable.DecodedString76()}{StringTable.DecodedString78()}{typeof(T).Name}{StringTable.DecodedString75()}");
        }

        // An unrecognised discriminator also throws instead of yielding null.
        Type concreteType = _typeForDiscriminator(discriminator)
            ?? throw new JsonException($"{StringTable.DecodedString79()}{typeof(T).Name}{StringTable.DecodedString80()}{discriminator}{StringTable.DecodedString81()}");

        return (T?)JsonSerializer.Deserialize(root, concreteType, options);
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // The runtime type is used rather than T, so members declared on the subclass are written.
        string discriminator = _discriminatorForType(value.GetType());
        writer.WriteStartObject();
        writer.WriteString(StringTable.DecodedString76(), discriminator);

        using JsonDocument document = JsonSerializer.SerializeToDocument(value, value.GetType(), options);
        // Copying the properties requires the value to serialize as a JSON object, because
        // EnumerateObject throws for any other kind.
        foreach (JsonProperty property in document.RootElement.EnumerateObject())
        {
            property.WriteTo(writer);
        }

        writer.WriteEndObject();
    }
}
