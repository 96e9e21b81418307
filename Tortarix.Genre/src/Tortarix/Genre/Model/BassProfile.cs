namespace Tortarix.Genre.Model;

/// <summary>How a genre's bass line behaves; null members leave the generator's own default.</summary>
public sealed record BassProfile
{
    public float? RootLockStrength { get; init; }
    public int? MaxChordTones { get; init; }
    public float? OctaveJumpProbability { get; init; }
    public float? GroovePriority { get; init; }
    public (int Low, int High)? PreferredOctaveRange { get; init; }
}
