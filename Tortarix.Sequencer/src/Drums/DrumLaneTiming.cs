namespace Tortarix.Sequencer.Drums;

/// <summary>
/// Step length and tempo division for one drum lane — lets hats, snare, kick, and extras run out of phase.
/// </summary>
public sealed record DrumLaneTiming(int    Length = 0,
                                    DrumStepRate Rate = DrumStepRate.Sixteenth)
{
    public const int MaxLength = 64;

    /// <summary>Inherit the grid length and main transport rate.</summary>
    public static readonly DrumLaneTiming Inherit = new();

    /// <summary>
    /// Effective step count within the drum grid (inherited when lane length is unset).
    /// </summary>
    public int ResolveLength(int gridStepCount)
    {
        if (Length <= 0)
        {
            // Unset length follows the grid, but never below one step.
            return Math.Max(1, gridStepCount);
        }

        // Explicit lengths are capped at MaxLength even when the grid is longer.
        return Math.Min(Length, MaxLength);
    }

    /// <summary>
    /// Ticks per step; the default sixteenth is 120, so an eighth is 240 and a sixteenth triplet is
    /// 80.
    /// </summary>
    public static long TicksFor(DrumStepRate rate) => rate switch
    {
        DrumStepRate.Eighth => 240L,
        DrumStepRate.EighthTriplet => 160L,
        DrumStepRate.SixteenthTriplet => 80L,
        DrumStepRate.ThirtySecond => 60L,
        _ => 120L,
    };

    public long StepTicks => TicksFor(Rate);

    /// <summary>
    /// True when either setting differs from Inherit.
    /// </summary>
    public bool IsCustom => Length > 0 || Rate != DrumStepRate.Sixteenth;
}
