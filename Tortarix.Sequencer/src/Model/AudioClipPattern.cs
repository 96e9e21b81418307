namespace Tortarix.Sequencer.Model;

/// <summary>
/// A pattern that holds 0-N audio clips (a vocals, horn, etc. line).
/// </summary>
public sealed class AudioClipPattern : ITrackPattern
{
    /// <summary>
    /// LengthTicks has no setter, so resizing a pattern means building a new one with the clips
    /// copied over.
    /// </summary>
    public AudioClipPattern(string name, long lengthTicks)
    {
        Name = name;
        LengthTicks = lengthTicks;
    }

    public string Name { get; set; }

    /// <summary>
    /// Length in ticks, fixed at construction.
    /// </summary>
    public long LengthTicks { get; }

    /// <summary>
    /// Clips are kept in insertion order; nothing here sorts them by StartTick or checks for
    /// overlap.
    /// </summary>
    public List<AudioClip> Clips { get; } = new();

    /// <summary>
    /// Deep copy: each clip is cloned, so the new pattern shares no clip objects with this one.
    /// </summary>
    public ITrackPattern Clone()
    {
        var result = new AudioClipPattern(Name, LengthTicks);
        foreach (var clip in Clips)
            result.Clips.Add(clip.Clone());
        return result;
    }

    /// <summary>
    /// No-op: clip-holding patterns carry no notes to pitch-shift.
    /// </summary>
    public void Transpose(int semitones)
    {
    }
}
