namespace Tortarix.Core.Effects;

/// <summary>
/// Numeric interpolation mode between automation points. Linear is the only mode in
/// this first expression tier; step is intentionally absent.
/// </summary>
public enum InterpolationMode
{
    /// <summary>
    /// Linear is the sole member, so it is also the default value of this enum.
    /// </summary>
    Linear,
}
