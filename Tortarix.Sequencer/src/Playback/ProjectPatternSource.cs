using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Playback;

/// <summary>Resolves notes from the placed pattern entity (the Session 6 behavior).</summary>
public sealed class ProjectPatternSource : IPatternSource
{
    /// <summary>
    /// Stateless, so one shared instance serves every caller.
    /// </summary>
    public static readonly ProjectPatternSource Instance = new();

    /// <summary>
    /// Returns the placement's own pattern unchanged; the track argument is not consulted.
    /// </summary>
    public ITrackPattern PatternFor(Track track, PatternPlacement placement) => placement.Pattern;
}
