/*
 * Instrument families with fixed explicit numbers; Unknown is zero, so an unset value reads as
 * Unknown.
 */
namespace Tortarix.Core;

public enum GeneralMidiFamily
{
    Unknown = 0,
    Piano = 1,
    ChromaticPercussion = 2,
    Organ = 3,
    Guitar = 4,
    Bass = 5,
    Strings = 6,
    Ensemble = 7,
    Brass = 8,
    Reed = 9,
    Pipe = 10,
    SynthLead = 11,
    SynthPad = 12,
    SynthEffects = 13,
    Ethnic = 14,
    Percussive = 15,
    SoundEffects = 16,
    Drums = 17
}
