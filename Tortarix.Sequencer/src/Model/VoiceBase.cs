namespace Tortarix.Sequencer.Model;

/// <summary>
/// Which material a <see cref="TrackType.Voice"/> track's bounced audio is mapped
/// against. <see cref="Sung"/> follows the voice itself — one note per detected
/// pitch segment, timed as sung. <see cref="Melody"/> plays one note per stream
/// rhythm event. <see cref="Auto"/> defers the choice to the bounce's measured
/// confidence.
/// </summary>
public enum VoiceBase
{
    /// <summary>
    /// The order of the values is the same as in the summary above.
    /// </summary>
    Sung,
    Melody,
    Auto,
}
