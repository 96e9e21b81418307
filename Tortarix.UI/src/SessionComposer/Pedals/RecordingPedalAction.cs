namespace Tortarix.UI.SessionComposer.Pedals;

/// <summary>
/// Which recording action a single footswitch press fires. Kept as a plain
/// enum rather than an interface with one class per action — the whole set
/// is small enough that a switch on the enum is clearer than four
/// single-method classes. <see cref="PunchInOut"/> is one slot that toggles
/// — the sequencer auto-detects which of punch-in (recording stopped) or
/// punch-out (audition/recording running) it actually is.
/// </summary>
internal enum RecordingPedalAction
{
    /// <summary>
    /// Restarts the loop.
    /// </summary>
    Restart,
    /// <summary>
    /// One slot whose meaning the sequencer picks from whether recording is running.
    /// </summary>
    PunchInOut,
    /// <summary>
    /// Drops the most recent take.
    /// </summary>
    UndoLastTake
}
