namespace Tortarix.Genre.Model;

/// <summary>
/// A Melodic Voice's interval behavior: how strongly candidates favor
/// small steps versus leaps when generation scores motion.
/// </summary>
public enum VoiceMotion
{
    /// <summary>
    /// Ordered from smallest to largest intervals; Mixed sits between the two extremes.
    /// </summary>
    Stepwise,
    Mixed,
    Leaping,
    /// <summary>No preference.</summary>
    Any,
}
