namespace Tortarix.Sequencer.Model;

/// <summary>
/// How a voice finds the note it is tuned to.
/// </summary>
public enum VoiceTargetMode
{
    /// <summary>Nearest in pitch to each voice segment, whatever its onset.</summary>
    Auto,
    /// <summary>Time-proportional — the vocoder reading.</summary>
    Score,
}
