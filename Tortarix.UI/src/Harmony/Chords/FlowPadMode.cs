namespace Tortarix.UI.Harmony.Chords;

/// <summary>
/// What a FlowPad keyboard row does when touched — play a diatonic chord, sound
/// a single note, or arm a multi-tap arpeggio. The note and
/// arpeggio modes are the melody instrument's passage-starter pads
/// (the arpeggio swaps the whole row for its configure-and-arm panel).
/// </summary>
public enum FlowPadMode
{
    /// <summary>
    /// Plays the diatonic chord for the touched pad.
    /// </summary>
    Chord,
    /// <summary>
    /// Sounds a single note.
    /// </summary>
    Note,
    /// <summary>
    /// Swaps the whole row for the arpeggio configure-and-arm panel.
    /// </summary>
    Arpeggio,
}
