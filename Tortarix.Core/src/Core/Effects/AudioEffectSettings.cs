/*
 * Holds one effect slot's on/off state, preset name and named float parameters, which are read by
 * key with a fallback.
 */
namespace Tortarix.Core.Effects;

public sealed class AudioEffectSettings
{
    public bool Enabled { get; init; }
    public AudioEffectSlot Slot { get; init; }
    public Dictionary<string, float> Parameters { get; init; } = new();
    public string PresetName { get; init; } = "";

    public float GetParam(string key, float fallback = 0f)
        => Parameters.TryGetValue(key, out var v) ? v : fallback;
}
