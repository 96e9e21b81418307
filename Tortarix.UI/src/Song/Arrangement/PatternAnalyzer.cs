using Tortarix.Projects;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;

namespace Tortarix.UI.Song.Arrangement;

/// <summary>
/// Shared helpers for detecting sharing, empty state, and type icons
/// across clip renderers.
/// </summary>
static class PatternAnalyzer
{
    /// <summary>
    /// True when the pattern holds at least one note, hit, chord, stroke, phrase or audio clip. Any
    /// other pattern type counts as empty. A drum pattern is scanned voice by voice over every step
    /// until the first set cell.
    /// </summary>
    internal static bool HasContent(ITrackPattern pattern) => pattern switch {
        Pattern p => p.Events.Count > 0,
        DrumPattern dp => Enumerable.Range(0, dp.Voices.Length).Any(v =>
            Enumerable.Range(0, dp.StepCount).Any(s => dp.Steps[v, s])),
        GuitarSectionPattern gp => gp.Chords.EventsOrdered().Any(),
        BowedStringsPattern bp => bp.Strokes.Count > 0,
        WindPattern wp => wp.Phrases.Count > 0,
        AudioClipPattern acp => acp.Clips.Count > 0,
        _ => false,
    };

    /// <summary>
    /// Whether a pattern is shared across multiple timeline placements or
    /// section regions. Currently always reports the pattern as not shared.
    /// </summary>
    internal static bool IsSharedPattern(ITrackPattern data, Track track, IReadOnlyList<SectionRegion> sections) => false;

    /// <summary>
    /// Picks the emoji shown for a track kind. Any kind not listed, including ones added later,
    /// falls back to the last entry.
    /// </summary>
    internal static string TypeIcon(TrackType type) => type switch {
        TrackType.Guitar => "\ud83c\udfb8",
        TrackType.Drums => "\ud83e\udd41",
        TrackType.Wind => "\ud83c\udfb7",
        TrackType.BowedStrings => "\ud83c\udfbb",
        TrackType.AudioClip => "\ud83d\udd0a",
        TrackType.Voice => "\ud83c\udfa4",
        TrackType.Generated => "\u2728",
        _ => "\ud83c\udfb9",
    };
}
