namespace Tortarix.Sequencer.BowedStrings;

/// <summary>How a note is bowed — the articulation axis beside
/// <see cref="BowToneColor"/>.</summary>
public enum BowingStyle
{
    /// <summary>Smooth connection between the neighbouring notes.</summary>
    Legato,

    /// <summary>Separate bow strokes, one per note.</summary>
    Detache,

    /// <summary>Marked attack without changing the note lengths.</summary>
    Accent,

    /// <summary>Short, separated notes.</summary>
    Staccato,

    /// <summary>Sustained, full value notes.</summary>
    Tenuto,

    /// <summary>Strong, sudden attack accent.</summary>
    Sforzando
}
