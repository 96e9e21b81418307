namespace Tortarix.Generative.Counterpoint;

/// <summary>
/// Specifies which lower voice a counterpoint transform should move.
/// </summary>
public enum CounterpointVoice
{
    /// <summary>
    /// Only the bass or an inner voice can be moved, never the top voice.
    /// </summary>
    Bass,
    Inner
}
