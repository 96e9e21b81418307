namespace Tortarix.Sequencer.Model;

/// <summary>
/// The recorded/imported source audio for a vocal track.
/// </summary>
public sealed class VoiceTake(string filePath)
{
    public string FilePath { get; set; } = filePath;
    /// <summary>
    /// Zero until set by whatever loads the audio.
    /// </summary>
    public double SampleRate { get; set; }
    public long FrameCount { get; set; }

    /// <summary>
    /// The project tempo captured when the take (or imported source leg) was first laid
    /// down.
    /// </summary>
    public double Bpm { get; set; } = 120.0;

    /// <summary>
    /// Copies every property, so a new property must be added here too.
    /// </summary>
    public VoiceTake Clone() => new(FilePath)
        { SampleRate = SampleRate, FrameCount = FrameCount, Bpm = Bpm };
}
