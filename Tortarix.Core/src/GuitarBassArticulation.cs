/*
 * Lists guitar and bass playing techniques as an enum whose JSON text is the camelCase string on
 * each member, handled by the System.Text.Json string enum converter named on the type. Each
 * member's integer comes from its declaration order (Sustain 0, Staccato 1, and so on), while its
 * written JSON form comes only from its attribute string.
 */
namespace Tortarix;

/// <summary>
/// Each member is saved under its attribute string rather than its C# name, so those strings must
/// stay stable and unique or saved arrangements stop loading.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum GuitarBassArticulation
{
    /// <summary>
    /// Strings that also appear in other articulation enums are distinct values in each, since
    /// every enum is converted separately.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("sustain")]
    Sustain,
    /// <summary>
    /// Staccato and Legato also appear in ArticulationKind, but there they are written by member
    /// name with a capital first letter, while here the attribute gives lowercase text.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("staccato")]
    Staccato,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("legato")]
    Legato,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("muted")]
    Muted,
    /// <summary>
    /// The three palm mute members have separate strings, so a value read as palmMuteUp stays
    /// distinct from plain palmMute.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("palmMute")]
    PalmMute,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("palmMuteUp")]
    PalmMuteUp,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("palmMuteDown")]
    PalmMuteDown,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("naturalHarmonic")]
    NaturalHarmonic,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("pinchHarmonic")]
    PinchHarmonic,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("artificialHarmonic")]
    ArtificialHarmonic,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("hammerOn")]
    HammerOn,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("pullOff")]
    PullOff,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("slideUp")]
    SlideUp,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("slideDown")]
    SlideDown,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("glissando")]
    Glissando,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("bend")]
    Bend,
    /// <summary>
    /// Every string here is the member name with its first letter lowered, for example PreBend
    /// gives preBend and BendRelease gives bendRelease.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("preBend")]
    PreBend,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("bendRelease")]
    BendRelease,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("vibrato")]
    Vibrato,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("tremolo")]
    Tremolo,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("trill")]
    Trill,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("tap")]
    Tap,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("slap")]
    Slap,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("pop")]
    Pop,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("strumDown")]
    StrumDown,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("strumUp")]
    StrumUp,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("scratch")]
    Scratch,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("rake")]
    Rake,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("ghost")]
    Ghost,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("sforzando")]
    Sforzando,
    /// <summary>
    /// Adding a member after Bow keeps every existing integer unchanged, whereas inserting one
    /// earlier shifts the integers of all members below it.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("bow")]
    Bow,
}
