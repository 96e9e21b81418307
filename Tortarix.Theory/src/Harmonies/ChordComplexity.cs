namespace Tortarix.Theory.Harmonies;

/// <summary>How complex of a chord should we yield (by note count)</summary>
public enum ChordComplexity
{
    /// <summary>3 notes (root, third, fifth)</summary>
    Triads,
    /// <summary>4 notes (adds the 7th)</summary>
    Sevenths,
    /// <summary>5 notes (adds the 9th)</summary>
    Ninths
};
