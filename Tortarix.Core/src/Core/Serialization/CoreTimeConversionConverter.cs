using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tortarix.Core.Serialization;

/// <summary>A musical-time type that tick values can be written in, and read back from, in JSON.</summary>
public interface IMusicalTime<TSelf> where TSelf : IMusicalTime<TSelf>
{
    long Ticks { get; }

    static abstract TSelf FromTicks(long ticks);

    static abstract TSelf ReadJson(ref Utf8JsonReader reader);

    void WriteJson(Utf8JsonWriter writer);
}

/// <summary>
/// Stores a tick property (<typeparamref name="TRaw"/>, a long) in the JSON form of the musical-time
/// type <typeparamref name="TMusical"/>, and reads it back to exactly the same ticks.
/// </summary>
public sealed class CoreTimeConversionConverter<TMusical, TRaw> : JsonConverter<long>
    where TMusical : IMusicalTime<TMusical>
{
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        TMusical.ReadJson(ref reader).Ticks;

    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options) =>
        TMusical.FromTicks(value).WriteJson(writer);
}
