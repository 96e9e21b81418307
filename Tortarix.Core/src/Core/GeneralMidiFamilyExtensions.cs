/*
 * Maps a one-based General MIDI program number to its instrument family, in blocks of eight
 * programs.
 */
namespace Tortarix.Core;

public static class GeneralMidiFamilyExtensions
{
    public static GeneralMidiFamily FamilyFromProgram(this int gmProgram)
    {
        // Each family spans eight consecutive programs. For example, 25 falls in 25–32 and gives
        // Guitar, and 8 still gives Piano. A value of 0, a negative value or anything above 128
        // falls through to Unknown.
        return gmProgram switch
        {
            >= 1 and <= 8 => GeneralMidiFamily.Piano,
            >= 9 and <= 16 => GeneralMidiFamily.ChromaticPercussion,
            >= 17 and <= 24 => GeneralMidiFamily.Organ,
            >= 25 and <= 32 => GeneralMidiFamily.Guitar,
            >= 33 and <= 40 => GeneralMidiFamily.Bass,
            >= 41 and <= 48 => GeneralMidiFamily.Strings,
            >= 49 and <= 56 => GeneralMidiFamily.Ensemble,
            >= 57 and <= 64 => GeneralMidiFamily.Brass,
            >= 65 and <= 72 => GeneralMidiFamily.Reed,
            >= 73 and <= 80 => GeneralMidiFamily.Pipe,
            >= 81 and <= 88 => GeneralMidiFamily.SynthLead,
            >= 89 and <= 96 => GeneralMidiFamily.SynthPad,
            >= 97 and <= 104 => GeneralMidiFamily.SynthEffects,
            >= 105 and <= 112 => GeneralMidiFamily.Ethnic,
            >= 113 and <= 120 => GeneralMidiFamily.Percussive,
            >= 121 and <= 128 => GeneralMidiFamily.SoundEffects,
            _ => GeneralMidiFamily.Unknown,
        };
    }
}
