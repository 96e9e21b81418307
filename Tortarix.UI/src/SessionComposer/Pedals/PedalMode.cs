namespace Tortarix.UI.SessionComposer.Pedals;

/// <summary>
/// Which footswitch job is live for the current session. Per-session
/// configuration — never changes mid-session, exactly how an acoustic
/// piano pedal's job never depends on what else is loaded (SFZ only
/// matters for a macro-pedal bank, not the base sustain pedal).
/// </summary>
internal enum PedalMode
{
    /// <summary>Restart the loop / punch in / punch out / undo last take.</summary>
    Recording,

    /// <summary>Broadcast SFZ's MIDI sustain (CC 64) to every voice in the band.</summary>
    Articulation
}
