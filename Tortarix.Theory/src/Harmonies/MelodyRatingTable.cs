namespace Tortarix.Theory.Harmonies;

/// <summary>
/// Parameterisable rules for rating melody note suggestions.
/// Passed to <see cref="MelodySuggestionEngine.Rate(Tortarix.Theory.Scales.MusicalKey,Tortarix.Theory.Core.PitchClass,MelodyRatingTable)"/>.
/// </summary>
/// <param name="MaxGoodInterval">
/// Maximum semitone distance (inclusive) for an in-key note to receive
/// <see cref="SuggestionRating.Good"/>. Notes beyond this distance are
/// <see cref="SuggestionRating.Neutral"/>.
/// Default: 5 (∼ a perfect fourth).
/// </param>
/// <param name="AllowChromaticNeighbors">
/// When <c>true</c>, out-of-key notes at distance 1 from the last note receive
/// <see cref="SuggestionRating.Neutral"/>.
/// Default: <c>true</c>.
/// </param>
public sealed record MelodyRatingTable(
    int MaxGoodInterval,
    bool AllowChromaticNeighbors);
