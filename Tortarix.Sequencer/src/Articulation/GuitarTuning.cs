namespace Tortarix.Sequencer.Articulation;

/// <summary>
/// Fret geometry for a guitar tuning.
/// </summary>
public sealed class GuitarTuning
{
    /// <summary>Open-string MIDI notes, lowest string first.</summary>
    public int[] OpenStrings { get; init; } = [40, 45, 50, 55, 59, 64];

    /// <summary>Standard E-A-D-G-B-E guitar tuning.</summary>
    public static readonly GuitarTuning Standard = new();

    /// <summary>Drop D tuning.</summary>
    public static readonly GuitarTuning DropD = new()
    {
        OpenStrings = [38, 45, 50, 55, 59, 64],
    };

    /// <summary>Number of guitar strings.</summary>
    public int StringCount => OpenStrings.Length;

    /// <summary>Highest playable fret.</summary>
    public int MaxFret { get; init; } = 22;
}
