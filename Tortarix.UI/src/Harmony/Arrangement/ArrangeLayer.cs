namespace Tortarix.UI.Harmony.Arrangement;

/// <summary>
/// Which part sits on a collapsed row when no explicit row roles are chosen,
/// in the order the canvas stacks the rows (top to bottom). With the default
/// four tracks the melody (section 0 on the Lead) sits on the top row and the
/// bass on the second.
/// </summary>
internal enum ArrangeLayer
{
    /// <summary>Section 0 on the instrument that plays it — the top row.</summary>
    Melody,
    /// <summary>Section 1 on the Bass — the row under the melody.</summary>
    Bass,
    /// <summary>Section 2 on the first drum lane — harmony butts against rhythm.</summary>
    Groove,
    /// <summary>Section 4 on the Rhythm — background texture on the bottom row.</summary>
    Background,
}
