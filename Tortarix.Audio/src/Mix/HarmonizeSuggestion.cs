namespace Tortarix.Audio.Mix;

/// <summary>
/// One track's share of a harmonization pass — the per-band moves applied to it.
/// </summary>
public sealed class HarmonizeSuggestion
{
    /// <summary>
    /// Holds the native track id, matched against Track.NativeTrackId.
    /// </summary>
    public int TrackId { get; }
    public IReadOnlyList<HarmonizeMove> Moves { get; }

    public HarmonizeSuggestion(int trackId, IReadOnlyList<HarmonizeMove> moves)
    {
        TrackId = trackId;
        Moves = moves;
    }
}
