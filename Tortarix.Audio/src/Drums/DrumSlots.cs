namespace Tortarix.Audio.Drums;

/// <summary>The drum voice assigned to a MIDI note.</summary>
/// <remarks>
/// Notes that are not mapped to a drum voice fall back to the kick slot, except notes from 48
/// upwards, which go to the high tom / percussion slot.
/// </remarks>
internal static class DrumSlots
{
    /// <summary>
    /// Slot indices returned by FromMidiNote range from 0 to 10, so this count must grow if a slot
    /// is added.
    /// </summary>
    public const int Count = 11;

    /// <summary>
    /// Only the listed notes get a specific voice. Any other note below 48, including negatives,
    /// falls to 0 (kick), and every note from 48 up that is not listed goes to slot 10. The result
    /// always lies in 0..Count-1.
    /// </summary>
    public static int FromMidiNote(int note) => note switch
    {
        35 or 36 => 0, // kick
        38 or 40 => 1, // snare
        37 => 2, // rimshot
        39 => 3, // clap
        42 or 44 => 4, // closed hat
        46 => 5, // open hat
        49 or 55 or 57 => 6, // crash
        51 or 59 => 7, // ride
        41 or 43 => 8, // low tom
        45 or 47 => 9, // mid tom
        >= 48 => 10, // high tom / percussion
        _ => 0,
    };
}
