using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tortarix.Projects.Serialization;

/// <summary>
/// Round-trips a polymorphic, ref-base-class graph whose concrete types are picked at
/// serialization time by a "type" discriminator property.
/// The concrete type is resolved via the callbacks supplied from the
/// corresponding serializer registry.
///
/// Exact-type dispatch (value.GetType()) — do not share an instance across a
/// hierarchy whose concrete types have their own subclasses.
/// </summary>
internal sealed class DiscriminatedJsonConverter<TBase> : JsonConverter<TBase>
    where TBase : class
{
    private const string DiscriminatorPropertyName = "type";

    private readonly Func<Type, string> _discriminatorForType;
    private readonly Func<string, Type?> _typeForDiscriminator;

    public DiscriminatedJsonConverter(
        Func<Type, string> discriminatorForType,
        Func<string, Type?> typeForDiscriminator)
    {
        _discriminatorForType = discriminatorForType;
        _typeForDiscriminator = typeForDiscriminator;
    }

    public override TBase? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The whole object is buffered because the "type" property may appear anywhere, not only
        // first.
        using var document = JsonDocument.ParseValue(ref reader);
        JsonElement root = document.RootElement;

        // A missing or non-string "type" value fails the read instead of guessing a concrete type.
        if (!root.TryGetProperty(DiscriminatorPropertyName, out JsonElement discriminatorEl)
            || discriminatorEl.GetString() is not string discriminator)
        {
            throw new JsonException(
                $"Missing \"{DiscriminatorPropertyName}\" discriminator while reading {typeof(TBase).Name}.");
        }

        var concreteType = _typeForDiscriminator(discriminator)
            ?? throw new JsonException($"Unknown {typeof(TBase).Name} discriminator \"{discriminator}\".");

        // The concrete type is deserialized directly, so this converter is not re-entered for it;
        // if it were registered for the concrete type too, this would recurse.
        return (TBase?)JsonSerializer.Deserialize(root, concreteType, options);
    }

    public override void Write(
        Utf8JsonWriter writer, TBase value, JsonSerializerOptions options)
    {
        // Throws via the registry callback when the runtime type has no discriminator, before
        // anything is written.
        string discriminator = _discriminatorForType(value.GetType());

        writer.WriteStartObject();
        writer.WriteString(DiscriminatorPropertyName, discriminator);

        // Splice the concrete value's own properties in alongside the discriminator.
        using JsonDocument concreteDocument =
            JsonSerializer.SerializeToDocument(value, value.GetType(), options);

        // If the concrete type itself has a property named "type", it is written a second time
        // after the discriminator.
        foreach (JsonProperty prop in concreteDocument.RootElement.EnumerateObject())
            prop.WriteTo(writer);

        writer.WriteEndObject();
    }
}
