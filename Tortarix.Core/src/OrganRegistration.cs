/*
 * Organ registration presets, serialized by member name; Jazz is the default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tortarix;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OrganRegistration
{
    Jazz,
    Full,
    Percussive,
    Flute,
    Mellow,
    Click,
    Principal,
}
