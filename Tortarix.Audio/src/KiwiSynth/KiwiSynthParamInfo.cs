/*
 * Managed copy of one native parameter's id, display name, range and default value.
 */
namespace Tortarix.Audio.KiwiSynth;

public sealed record KiwiSynthParamInfo(
    string StringId,
    string DisplayName,
    float MinValue,
    float MaxValue,
    float DefaultValue);
