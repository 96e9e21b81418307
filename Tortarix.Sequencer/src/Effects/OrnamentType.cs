namespace Tortarix.Sequencer.Effects;

/// <summary>Which short decoration is placed immediately before a note's own
/// onset.</summary>
public enum OrnamentType
{
    /// <summary>A grace note: one short note immediately before the note.</summary>
    GraceNote,

    /// <summary>A mordent: a two-note upper oscillation at the start of the
    /// note before it returns to the original pitch.</summary>
    Mordent,
}
