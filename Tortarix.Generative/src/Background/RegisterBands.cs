using Tortarix.Theory.Core;

namespace Tortarix.Generative.Background;

/// <summary>
/// The four slices of the playable range. The background layer exists to keep these
/// honest: it stuffs whichever bands the foreground left free, instead of stacking
/// extra tones on top of the register the direction already owns.
/// </summary>
public static class RegisterBands
{
    /// <summary>
    /// Listed low to high, and the edges below tile 0 to 127 with no gaps or overlap.
    /// </summary>
    public static readonly RegisterBand[] All =
    {
        RegisterBand.Sub,
        RegisterBand.Low,
        RegisterBand.Mid,
        RegisterBand.High,
    };

    /// <summary>The band's low edge (inclusive).</summary>
    public static int LowMidi(RegisterBand band) => band switch
    {
        RegisterBand.Sub => 0,
        RegisterBand.Low => 41,
        RegisterBand.Mid => 60,
        RegisterBand.High => 84,
        _ => 0,
    };

    /// <summary>The band's high edge (inclusive).</summary>
    public static int HighMidi(RegisterBand band) => band switch
    {
        RegisterBand.Sub => 40,
        RegisterBand.Low => 59,
        RegisterBand.Mid => 83,
        RegisterBand.High => 127,
        _ => 127,
    };

    /// <summary>
    /// These cut-offs must match HighMidi, or a note could be counted in a band other than the one
    /// it was placed in.
    /// </summary>
    public static RegisterBand Of(int midiNote) => midiNote switch
    {
        <= 40 => RegisterBand.Sub,
        <= 59 => RegisterBand.Low,
        <= 83 => RegisterBand.Mid,
        _ => RegisterBand.High,
    };

    /// <summary>
    /// The MIDI octave of <paramref name="pc"/> closest to <paramref name="targetMidi"/>,
    /// clamped into <c>[low, high]</c>. This is the single rule that keeps a harmonic
    /// layer from wandering: every layer picks ITS note of each chord, then this snaps
    /// it into ITS band.
    /// </summary>
    public static int PlacePitchClass(PitchClass pc, int targetMidi, int low, int high)
    {
        int wanted = (int)pc;
        // Rounding picks the nearest octave; a tie at six semitones rounds to even, so the
        // direction can vary.
        int octave = (int)Math.Round((targetMidi - wanted) / 12.0);
        int candidate = wanted + (12 * octave);

        // The octave nearest the target can still fall outside the band; pull it in by
        // whole octaves until it is inside, then clamp for the pathological narrow band.
        while (candidate < low)
        {
            candidate += 12;
        }

        // Running the downward loop after the upward one means a band narrower than an octave can
        // end below low, which the clamp then catches.
        while (candidate > high)
        {
            candidate -= 12;
        }

        // Clamping can return a MIDI note whose pitch class is not the one asked for.
        return Math.Clamp(candidate, low, high);
    }
}
