namespace Tortarix.Generative.Background;

/// <summary>
/// What tonal role the pedal plays for the section: the tonic, the dominant,
/// or <see cref="None"/> to let the chord engine drive freely.
/// </summary>
public enum PedalKind
{
    /// <summary>
    /// None leaves the chord engine free, with no pedal held.
    /// </summary>
    None,
    Tonic,
    Dominant
}
