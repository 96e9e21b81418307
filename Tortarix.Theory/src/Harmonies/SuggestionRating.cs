/*
 * Three ratings; the declared order gives Good 0, Neutral 1 and Poor 2.
 */
namespace Tortarix.Theory.Harmonies;

public enum SuggestionRating
{
    Good,
    Neutral,
    Poor
}
