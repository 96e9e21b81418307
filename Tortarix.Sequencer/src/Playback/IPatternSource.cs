using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Playback;

/// <summary>
/// Resolves which pattern a placement plays, kept apart from the playback
/// engine.
/// </summary>
public interface IPatternSource
{
    /// <summary>
    /// The pattern <paramref name="placement"/> resolves to on
    /// <paramref name="track"/> right now.
    /// </summary>
    ITrackPattern PatternFor(Track track, PatternPlacement placement);
}
