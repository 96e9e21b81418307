namespace Tortarix.Sequencer.Guitar;

/// <summary>How the hand enters the chord. No ordinary pitch of its own: the
/// chord's voicing supplies the notes, and this only staggers their onsets
/// against one another.</summary>
public enum StrumDirection
{
    /// <summary>
    /// None means all the chord's notes sound together with no staggering.
    /// </summary>
    None,
    Down,
    Up
}
