/*
 * Piano articulations and performance marks, each pinned to a camelCase JSON string, so renaming a
 * C# member keeps stored JSON readable while editing a string breaks it.
 */
namespace Tortarix;

[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum PianoArticulation
{
    /// <summary>
    /// Sustain through Legato are the values 0 to 3 here and in the string and wind enums, with
    /// matching JSON names.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("sustain")]
    Sustain,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("staccato")]
    Staccato,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("staccatissimo")]
    Staccatissimo,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("legato")]
    Legato,
    /// <summary>
    /// Marcato is 4 here but differs in the other articulation enums, so convert between them by
    /// name, not by integer.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("marcato")]
    Marcato,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("muted")]
    Muted,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("harmonics")]
    Harmonics,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("tremolo")]
    Tremolo,
    /// <summary>
    /// There is a single trill here, while the string and wind enums split it into half-step and
    /// whole-step trills.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("trill")]
    Trill,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("vibrato")]
    Vibrato,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("nonVibrato")]
    NonVibrato,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("sforzando")]
    Sforzando,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("crescendo")]
    Crescendo,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("diminuendo")]
    Diminuendo,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("pedalDown")]
    PedalDown,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("pedalUp")]
    PedalUp,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("sostenuto")]
    Sostenuto,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("unaCorda")]
    UnaCorda,
}
