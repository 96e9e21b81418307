namespace Tortarix.Audio.Mix;

/// <summary>
/// Aggregated outcome of one harmonization pass — one
/// <see cref="HarmonizeSuggestion"/> per track that received carve moves. Returned by
/// MixHarmonizeService.HarmonizeAsync.
/// </summary>
public sealed class HarmonizeResult
{
    public IReadOnlyList<HarmonizeSuggestion> Suggestions { get; }

    public HarmonizeResult(IReadOnlyList<HarmonizeSuggestion> suggestions)
    {
        Suggestions = suggestions;
    }

    /// <summary>
    /// Only tracks that received at least one move are counted.
    /// </summary>
    public int TracksAffected => Suggestions.Count;

    /// <summary>
    /// Counts moves, so one track carved in three bands adds 3.
    /// </summary>
    public int BandsCarved => Suggestions.Sum(s => s.Moves.Count);
}
