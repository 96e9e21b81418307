namespace Tortarix.Generative.Genres;

/// <summary>
/// The backbeat pattern a generated arrangement uses on its drum grid.
/// </summary>
public enum GrooveBackbone
{
    /// <summary>
    /// Members have no explicit values, so reordering them changes stored integers.
    /// </summary>
    FourOnFloor,
    Backbeat,
    Breakbeat,
    Halftime
}
