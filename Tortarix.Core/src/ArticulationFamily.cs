/*
 * Names instrument families for articulation data, written to JSON as the camelCase strings below.
 */
namespace Tortarix;

[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum ArticulationFamily
{
    [System.Text.Json.Serialization.JsonStringEnumMemberName("keys")]
    Keys,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("strings")]
    Strings,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("wind")]
    Wind,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("guitarBass")]
    GuitarBass,
    /// <summary>
    /// Unknown is declared last, so it has the value 4, and default(ArticulationFamily) is Keys.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("unknown")]
    Unknown,
}
