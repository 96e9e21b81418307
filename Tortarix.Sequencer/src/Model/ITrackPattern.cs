namespace Tortarix.Sequencer.Model;

/// <summary>
/// The common contract for timeline patterns; Clone must return an independent copy that the caller
/// may edit freely.
/// </summary>
public interface ITrackPattern
{
    /// <summary>
    /// Length in ticks.
    /// </summary>
    long LengthTicks { get; }
    string Name { get; set; }

    ITrackPattern Clone();

    /// <summary>
    /// Shift the pattern's pitched notes by <paramref name="semitones"/>. The default is a no-op
    /// for patterns that carry no notes.
    /// </summary>
    void Transpose(int semitones)
    {
    }
}
