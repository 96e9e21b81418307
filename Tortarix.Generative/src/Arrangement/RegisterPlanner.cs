using Tortarix.Genre.Model;

namespace Tortarix.Generative.Arrangement;

/// <summary>
/// Builds a <see cref="RegisterPlan"/> — where each role lives — from the
/// genre's spoken register limits. A genre that speaks no limit for a role
/// gets the instrument default for it.
/// </summary>
public static class RegisterPlanner
{
    /// <summary>
    /// Used when the genre gives no chord octave range; it only ever rises from here, to keep the
    /// pad at least MinPadWidth wide.
    /// </summary>
    private const int DefaultPadCeiling = 96;

    // A range this narrow is not a range, it is a constant — and on a pad it is
    // a constant chord held under everything. Narrower than this, the ceiling
    // is raised to where there is actually a voicing to move within.
    private const int MinPadWidth = 11;

    /// <summary>
    /// Octave 3 under the octave mapping below: OctaveLow(3) = 48, OctaveHigh(3) = 59.
    /// </summary>
    private static readonly MidiRange DefaultBass = new MidiRange(48, 59);
    private static readonly MidiRange DefaultMelody = new MidiRange(60, 84);

    /// <summary>
    /// The bass is placed first because the pad floor is derived from its ceiling.
    /// </summary>
    public static RegisterPlan For(GenreProfile genre)
    {
        // A missing bass profile and a missing range both fall back to the default.
        var bass = FromOctaves(genre.Bass?.PreferredOctaveRange) ?? DefaultBass;
        var melody = FromOctaves(genre.PreferredOctaveRange) ?? DefaultMelody;

        // The floor defaults to just above the bass ceiling. A pad that speaks
        // its floor takes it, but never below the top of the bass.
        var floor = genre.Chord?.VoicingFloorOctave is { } spoken
            ? OctaveLow(spoken)
            : bass.High + 1;
        // A spoken floor below the bass is lifted. Spoken octave 2 gives 36, but with a bass
        // ceiling of 59 the floor becomes 60.
        floor = Math.Max(floor, bass.High + 1);

        var ceiling = FromOctaves(genre.Chord?.PreferredOctaveRange)?.High ?? DefaultPadCeiling;
        // Floor 60 with a spoken ceiling of 65 gives 71. Clamping to 127 afterwards can still
        // narrow the pad when the floor sits near the top.
        ceiling = Math.Max(ceiling, floor + MinPadWidth);

        return new RegisterPlan
        {
            Bass = bass,
            Melody = melody,
            Pad = new MidiRange(Clamp(floor), Clamp(ceiling)),
        };
    }

    /// <summary>Turns an octave range into a MIDI range, or null where none was spoken.</summary>
    private static MidiRange? FromOctaves((int Low, int High)? octaves) =>
        octaves is not { } o ? null : new MidiRange(Clamp(OctaveLow(o.Low)), Clamp(OctaveHigh(o.High)));

    /// <summary>
    /// Octave n starts at MIDI (n + 1) * 12, so octave 4 starts at 60.
    /// </summary>
    private static int OctaveLow(int octave) => (octave + 1) * 12;
    /// <summary>
    /// Octave n is the last semitone before the next octave, so octave 4 ends at 71.
    /// </summary>
    private static int OctaveHigh(int octave) => (octave + 2) * 12 - 1;
    private static int Clamp(int midi) => Math.Clamp(midi, 0, 127);
}
