/*
 * Per-note effect override: slot, preset name, enabled flag and named float parameters.
 */
namespace Tortarix.Core.Effects;

public sealed class NoteEffectOverride
{
    public bool Enabled { get; init; }
    public AudioEffectSlot Slot { get; init; }
    public string PresetName { get; init; } = "";
    public Dictionary<string, float> Parameters { get; init; } = [];
}
