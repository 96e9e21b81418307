namespace Tortarix.Generative.Transforms;

using Tortarix.Sequencer.Model;
using Scale = Tortarix.Theory.Scales.Scale;

/// <summary>
/// Hold the context required for transforms to process
/// </summary>
public sealed record TransformContext
{
    /// <summary>
    /// Range of pitch that is allowed (for applying contour, etc.)
    /// </summary>
    public int HighMidi { get; init; }

    /// <summary>
    /// Phrase length (ticks)
    /// </summary>
    public long LengthTicks { get; init; }

    /// <summary>
    /// Range of pitch that is allowed (for applying contour, etc.)
    /// </summary>
    public int LowMidi { get; init; }

    /// <summary>
    /// Chord progression for this phrase (for chord tone lock, etc.)
    /// </summary>
    public IReadOnlyList<HarmonicSlot> Progression { get; init; } = [];

    /// <summary>
    /// Reference scale (for chord tone lock, etc.)
    /// </summary>
    public required Scale Scale { get; init; }
}
