/*
 * Wind articulation types, serialized by member name; Slur is the default.
 */
namespace Tortarix;

[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum WindArticulationType
{
    Slur,
    Tongue,
    Accent,
    Staccato,
    Glissando,
    Breath,
}
