using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;

namespace Tortarix.UI.Harmony.Arrangement;

/// <summary>
/// The draft as a pattern provider for the live playback view: the section being edited plays as
/// the draft layers staged — a layer untouched at this depth resolves to the main body at the
/// section start, so the section starts out sounding exactly like its section-zero plan.
/// </summary>
internal sealed class DraftPatternSource : IPatternSource
{
    private readonly Dictionary<string, ITrackPattern> _byTrackId;
    private readonly long _sectionStartTick;

    public DraftPatternSource(ArrangeDraft draft, long sectionStartTick)
    {
        _sectionStartTick = sectionStartTick;
        // ToDictionary throws on a duplicate TrackId, so the draft must stage at most one layer
        // per track.
        _byTrackId = draft.Layers.Values.ToDictionary(layer => layer.TrackId, layer => layer.Data);
    }

    /// <summary>Every track the draft stages a layer for — the tracks the view preview tracks live.</summary>
    public IReadOnlyCollection<string> TrackIds => _byTrackId.Keys;

    /// <summary>
    /// Only the placement that starts exactly at the section start is swapped; every other
    /// placement on the track, and any track without a staged layer, keeps its own pattern.
    /// </summary>
    public ITrackPattern PatternFor(Track track, PatternPlacement placement) =>
        placement.StartTick == _sectionStartTick
            && _byTrackId.TryGetValue(track.Id, out ITrackPattern? staged)
                ? staged
                : placement.Pattern;
}
