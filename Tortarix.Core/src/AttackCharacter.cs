/*
 * Three attack characters, serialized by name; Gentle is the default value.
 */
using System.Text.Json.Serialization;

namespace Tortarix;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AttackCharacter { Gentle, Neutral, Sharp }
