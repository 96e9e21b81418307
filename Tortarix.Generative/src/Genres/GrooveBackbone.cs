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
    Halftime,
    // The four below pin nothing beyond the downbeat kick (GrooveConstraints has no arm for them):
    // the ride carries jazz time, and syncopated, off-beat and softened grooves are not locked to a grid.
    Ride,
    Syncopated,
    OffBeat,
    Softened
}
