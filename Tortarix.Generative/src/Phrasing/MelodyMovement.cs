namespace Tortarix.Generative.Phrasing;

/// <summary>
/// Movement intent of a single note inside a phrase.
/// </summary>
public enum MelodyMovement
{
    /// <summary>Emphasis without pitch change.</summary>
    Repeat,

    /// <summary>Adjacent step.</summary>
    Stepwise,

    /// <summary>Audible interval jump.</summary>
    Leap,

    /// <summary>Movement towards a tension degree.</summary>
    Tension,

    /// <summary>Landing on tonic or another stable degree.</summary>
    Resolve,
}
