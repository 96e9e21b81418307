/*
 * Wind articulations and effects, each bound to a camelCase JSON string that stays fixed if the C#
 * member is renamed.
 */
namespace Tortarix;

[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum WindArticulation
{
    /// <summary>
    /// Sustain through Tremolo share the values 0 to 4 with the string enum; the first four also
    /// match the piano enum.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("sustain")]
    Sustain,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("staccato")]
    Staccato,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("staccatissimo")]
    Staccatissimo,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("legato")]
    Legato,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("tremolo")]
    Tremolo,
    /// <summary>
    /// Half-step and whole-step trills are 5 and 6 here, one less than in the string enum.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("trillHalfStep")]
    TrillHalfStep,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("trillWholeStep")]
    TrillWholeStep,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("marcato")]
    Marcato,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("muted")]
    Muted,
    /// <summary>
    /// Subtone and the tonguing, growl, fall-off, scoop and bend values appear in neither the piano
    /// nor the string enum.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("subtone")]
    Subtone,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("harmonics")]
    Harmonics,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("vibrato")]
    Vibrato,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("nonVibrato")]
    NonVibrato,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("flutterTongue")]
    FlutterTongue,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("doubleTongue")]
    DoubleTongue,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("tripleTongue")]
    TripleTongue,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("growl")]
    Growl,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("fallOff")]
    FallOff,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("scoop")]
    Scoop,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("bend")]
    Bend,
    /// <summary>
    /// Glissando is 20 here but 15 in the string enum, so map between them by name.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("glissando")]
    Glissando,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("sforzando")]
    Sforzando,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("crescendo")]
    Crescendo,
    /// <summary>
    /// Crescendo and diminuendo close the list and share their JSON strings with the piano and
    /// string enums.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("diminuendo")]
    Diminuendo,
}
