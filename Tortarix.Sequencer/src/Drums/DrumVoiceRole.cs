namespace Tortarix.Sequencer.Drums;

/// <summary>Names a drum voice by what it is for, not what it sounds like — so a
/// score addresses the kit vocabulary a drummer actually thinks in, whatever
/// sample map eventually backs it.</summary>
public enum DrumVoiceRole
{
    /// <summary>
    /// Each role is resolved to a sample or note elsewhere; the order of the values carries no
    /// meaning of its own.
    /// </summary>
    Kick,
    Snare,
    HiHatClosed,
    HiHatOpen,
    Tom1,
    Tom2,
    Tom3,
    Crash,
    Ride,
    Clap,
    Rimshot,
    Cowbell,
    Percussion
}
