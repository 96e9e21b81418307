namespace Tortarix.Sequencer.Midi;

/// <summary>Standard extended articulations, not a proprietary channel convention.</summary>
public enum Articulation
{
    /// <summary>
    /// The numbers are stable explicit values, so changing any of them changes stored or sent
    /// articulation codes.
    /// </summary>
    Sustain = 0,
    Mute = 1,
    SlideUp = 2,
    SlideDown = 3,
    Bend = 4,
    Legato = 5,
    Harmonic = 6,
    Subtone = 7,
    Flutter = 8,
    Pizzicato = 9,
    ColLegno = 10,
    FretNoise = 11,
    Slap = 12,
    Tremolo = 13,
    SulTasto = 14,
    SulPonticello = 15,
}
