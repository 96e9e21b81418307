namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Touch nudge applied to a diatonic action's resolved octave. Chord and
/// Arp pool both grow two pads (default remains the 7 unnudged diatonic
/// chords + 2 bass extensions; RGENS adds 5, TRPGENS adds 3, CPRGENS
/// adds its 4 to the top row). The nudged pads insert the same chord one
/// octave lower (<see cref="Down"/>) or higher (<see cref="Up"/>) than
/// every other entry — same volume, just an octave below / above the
/// rest of the row.
/// </summary>
public enum OctaveNudge
{
    /// <summary>
    /// The values are octave offsets, so adding one to a resolved octave of 4 gives 3, 4 or 5.
    /// </summary>
    None = 0,
    Down = -1,
    Up = 1,
}
