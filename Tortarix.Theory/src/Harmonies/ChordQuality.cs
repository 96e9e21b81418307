namespace Tortarix.Theory.Harmonies;

/// <summary>How complex of a chord should we yield (by quality)</summary>
public enum ChordQuality
{
    /// <summary>
    /// Values are positional, so inserting or reordering members changes their integer values.
    /// </summary>
    Major,
    Minor,
    Diminished,
    Augmented,
    Major7,
    Minor7,
    Dominant7,
    Diminished7,
    HalfDiminished7,
    Sus2,
    Sus4,
    Major9,
    Minor9,
    Dominant9,
    MinorFlat9,
    HalfDiminishedFlat9,
}
