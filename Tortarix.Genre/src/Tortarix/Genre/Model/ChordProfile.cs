namespace Tortarix.Genre.Model;

/// <summary>How a genre voices its chords; null members leave the generator's own default.</summary>
public sealed record ChordProfile
{
    public int? VoicingFloorOctave { get; init; }
    public (int Low, int High)? PreferredOctaveRange { get; init; }
    public float? ExtensionProbability { get; init; }
}
