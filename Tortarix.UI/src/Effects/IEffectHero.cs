using Tortarix.UI.Effects;

namespace Tortarix.UI.Effects;

/// <summary>
/// An effects desk widget that can be picked as the macro hero (see
/// EffectHeroLink). Value commits are reported through ValueChanged — however
/// the widget surfaces them (drag end, slider valuechanged, combo
/// selection...). Macro edits are deliberately not reported.
/// </summary>
internal interface IEffectHero
{
    /// <summary>A committed hero value just landed.</summary>
    event Action? ValueChanged;

    /// <summary>Macros the effect router reports as owned by this widget —
    /// each is matched against every hero link's expected actuation value.
    /// </summary>
    IReadOnlyList<int> OwnedMacros { get; }
}
