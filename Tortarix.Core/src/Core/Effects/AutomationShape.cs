namespace Tortarix.Core.Effects;

/// <summary>
/// Normalized shared engine vocabulary for named automation curve shapes.
/// Concrete effect implementations resolve these names into sample-rate automation during rendering.
/// </summary>
public enum AutomationShape
{
    /// <summary>
    /// Flat, RampUp and the rest name curve shapes only; each effect turns them into sample-rate
    /// automation while rendering.
    /// </summary>
    Flat,
    RampUp,
    RampDown,
    Swell,
    Dip,
    BuildAndDrop,
}
