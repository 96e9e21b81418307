using Tortarix.Sequencer;

namespace Tortarix.Sequencer.Model;

/// <summary>
/// A reference to a rendered WAV file on an <see cref="AudioClipPattern"/>. This record stores
/// only the path plus placement metadata: where on the timeline the clip starts and how long
/// it is meant to be.
/// </summary>
public sealed class AudioClip
{
    /// <summary>
    /// Only path and start are required; DurationTicks starts at 0, trims at "none" and Gain at
    /// unity until set.
    /// </summary>
    public AudioClip(string filePath, long startTick)
    {
        FilePath = filePath;
        StartTick = startTick;
    }

    /// <summary>
    /// Path to the WAV file, absolute or relative to the project directory.
    /// </summary>
    public string FilePath { get; set; }

    /// <summary>
    /// Timeline position of the clip's first sample, in ticks; long so far positions do not
    /// overflow.
    /// </summary>
    public long StartTick { get; set; }

    /// <summary>
    /// Intended length of the clip, in ticks.
    /// </summary>
    public long DurationTicks { get; set; }

    /// <summary>
    /// WAV frames to skip at the start during playback.
    /// </summary>
    public int TrimStartFrames { get; set; }

    /// <summary>
    /// WAV frames to cut off the end during playback. -1 = not trimmed.
    /// </summary>
    public int TrimEndFrames { get; set; } = -1;

    /// <summary>
    /// Linear playback gain (1.0 = unity). A static per-clip volume offset composing on top of
    /// the owning track's fader.
    /// </summary>
    public float Gain { get; set; } = 1.0f;

    /// <summary>
    /// This clip's EQ / filter / dynamics / fades / curve / reverse / polarity / pitch processing.
    /// Null = no processing at all.
    /// </summary>
    public ClipProcessing Processing { get; private set; }

    /// <summary>
    /// Create-on-demand accessor for <see cref="Processing"/> — callers set values via this to
    /// avoid null-guards at every call site.
    /// </summary>
    public ClipProcessing GetOrCreateProcessing() => Processing ??= new ClipProcessing();

    /// <summary>
    /// Processing is cloned rather than shared, so editing the copy's EQ or fades never changes the
    /// source clip; a null Processing stays null.
    /// </summary>
    public AudioClip Clone() => new(FilePath, StartTick)
    {
        TrimStartFrames = TrimStartFrames,
        TrimEndFrames = TrimEndFrames,
        Gain = Gain,
        DurationTicks = DurationTicks,
        Processing = Processing?.Clone(),
    };
}
