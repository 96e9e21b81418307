namespace Tortarix.Sequencer.Guitar;

/// <summary>
///     A single step within a guitar strum pattern, specifying direction,
///     which strings to hit, velocity, strum speed, and optional technique/sustain overrides.
/// </summary>
public readonly record struct StrumStep(
    StrumDirection Direction,
    byte StringMask,
    float Velocity)
{
    /// <summary>
    /// Direction None is what the sequencer skips, so Empty steps produce no notes.
    /// </summary>
    public static readonly StrumStep Empty = new(StrumDirection.None, 0, 0f);

    // String bit masks: use these as StringMask values.
    public const byte AllStrings = 0b111111;
    /// <summary>
    /// Bit 0 is string index 0 of the voicing, so "low" follows the voicing's string order.
    /// </summary>
    public const byte LowStrings = 0b000111; // strings 1-3 (lowest 3)
    public const byte HighStrings = 0b111000;
    public const byte String1 = 0b000001;
    public const byte String2 = 0b000010;
    public const byte String3 = 0b000100;
    public const byte String4 = 0b001000;
    public const byte String5 = 0b010000;
    public const byte String6 = 0b100000;
    public const byte Strings34 = 0b001100;
    public const byte Strings56 = 0b110000;

    /// <summary>
    ///     Down strum, by default across all strings.
    /// </summary>
    /// <param name="mask">The strings to hit.</param>
    public static StrumStep Down(byte mask = AllStrings, float vel = 0.8f) =>
        new(StrumDirection.Down, mask, vel) { StrumSpeed = .5 };

    /// <summary>
    ///     Single pick for arpeggios, with no strum stagger.
    /// </summary>
    /// <returns>Note on the specified strings</returns>
    public static StrumStep Pick(byte stringBit, float vel = 0.75f) =>
        new(StrumDirection.Down, stringBit, vel);

    /// <summary>
    ///     Up strum, by default across the high strings.
    /// </summary>
    /// <param name="mask">The strings to hit.</param>
    public static StrumStep Up(byte mask = HighStrings, float vel = 0.65f) =>
        new(StrumDirection.Up, mask, vel) { StrumSpeed = .5 };

    /// <summary>Speed of the strum: 0 = all strings hit simultaneously (chord) → 1 = maximum spread (arpeggio-like).</summary>
    public double StrumSpeed { get; init; } = 0;

    /// <summary>
    ///     Per-step articulation. Replaces the auto-derived articulation for this step.
    /// </summary>
    public GuitarBassArticulation Technique { get; init; }

    /// <summary>
    ///     Per-step sustain override. <see cref="SustainMode"/> selects how long the
    ///     resulting MIDI note rings — see the enum for chord-strum vs arpeggio semantics.
    /// </summary>
    public SustainMode Sustain { get; init; }
}
