namespace Tortarix.Sequencer.Model;

/// <summary>
/// Which spectral character the tuned voice is rendered with.
/// </summary>
public enum VoiceTimbre
{
    /// <summary>The source voice's own spectral envelope, at every pitch.</summary>
    Natural,

    /// <summary>The classic vocoder reading.</summary>
    Vocoder,
}
