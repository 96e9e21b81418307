namespace Tortarix.Sequencer.BowedStrings;

/// <summary>How the string is sounded — where or with what the bow contacts it.</summary>
public enum BowToneColor
{
    /// <summary>Ordinary bowing, between the fingerboard and the bridge.</summary>
    Arco,

    /// <summary>By the bridge: glassy, nasal, a little metallic.</summary>
    SulPonticello,

    /// <summary>Over the fingerboard: darker, rounder, quieter.</summary>
    SulTasto,

    /// <summary>Rapid repeated bow strokes.</summary>
    Tremolo,

    /// <summary>Plucked rather than bowed.</summary>
    Pizzicato,

    /// <summary>Touched lightly at a node, sounding an overtone of the written
    /// pitch.</summary>
    Harmonics,

    /// <summary>Struck with the wood of the bow: a percussive click.</summary>
    ColLegno
}
