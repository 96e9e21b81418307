namespace Tortarix.Core.Effects;

/// <summary>
/// Membership marks for effect types. One effect may have multiple categories.
/// </summary>
public enum EffectCategory
{
    /// <summary>
    /// A single effect may carry several of these marks, so test for membership rather than
    /// equality.
    /// </summary>
    Shape,
    Color,
    Space,
    Character,
    Instrument,
}
