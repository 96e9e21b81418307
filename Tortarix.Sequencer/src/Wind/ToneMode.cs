namespace Tortarix.Sequencer.Wind;

/// <summary>The player's own tone-color axis for a note.</summary>
public enum ToneMode
{
    /// <summary>The instrument's own voice, unqualified.</summary>
    Full,

    /// <summary>Quiet and breathy.</summary>
    Subtone,

    /// <summary>Muted tone.</summary>
    Muted,

    /// <summary>A rolled/rapid oscillation resembling flutter.</summary>
    Flutter
}
