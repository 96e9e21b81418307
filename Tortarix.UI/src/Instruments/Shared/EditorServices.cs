/*
 * Gathers the session's recommendation, genre, chord, routing and note-effect services into one
 * init-set object, so the grid panel takes a single argument and hands it on to its note grid.
 */
using Tortarix.Sequencer.Effects;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Harmony.Melody;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Playback.Engine;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The session services every editor reads, registered once in the app's container.
/// </summary>
internal sealed class EditorServices
{
    /// <summary>
    /// Each property is init-only with a null! default, so one left out of the object initializer
    /// reads as null at run time.
    /// </summary>
    public RecommendationService Recommendations { get; init; } = null!;
    public GenreService Genre { get; init; } = null!;
    public HarmonicChordStripService ChordStrip { get; init; } = null!;
    public ChordPreviewService ChordPreview { get; init; } = null!;
    public GeneratedMidiRoutingService GeneratedMidiRouting { get; init; } = null!;
    public NoteEffectService NoteEffects { get; init; } = null!;
}
