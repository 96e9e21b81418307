using Tortarix.Core.Effects;

namespace Tortarix.Audio.Effects;

/// <summary>
/// One effect's identity and the controls that shape it — the single description the rest of the
/// system is built from.
/// </summary>
/// <remarks>
/// An effect is pure data — this record — and the controls built for it are generated from it.
/// The order of these lists decides what a new user reaches for first.
/// </remarks>
public sealed record EffectDescriptor(
    AudioEffectSlot Slot,
    string Name,
    EffectLevel Level,
    EffectCategory Category,
    IReadOnlyList<MacroDescriptor> Macros,
    IReadOnlyList<string> PresetNames,
    string Description = "");
