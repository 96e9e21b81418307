namespace Tortarix.Sequencer.Model;

/// <summary>
/// The quantisation scale a tuned voice snaps to.
/// </summary>
public enum VoiceScaleType
{
    /// <summary>
    /// Scales the detected pitch snaps to.
    /// </summary>
    Major,
    Minor,
    /// <summary>Every semitone — the detected pitch passes through as recorded.</summary>
    Chromatic,
}
