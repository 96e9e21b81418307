namespace Tortarix.Sequencer.Model;

/// <summary>
/// How firmly a tuned voice note is held to its pitch. Every value is usable;
/// none is a failure mode.
/// </summary>
public enum VoiceTuningStrength
{
    /// <summary>The voice's own microtonal drift holds, on top of the snap.</summary>
    Natural,

    /// <summary>Held to pitch, the source's glide and wobble largely held back.</summary>
    Tight,

    /// <summary>Full snap to pitch; any residual glide is gone.</summary>
    Hard,
}
