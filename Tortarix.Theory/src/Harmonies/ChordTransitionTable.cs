/*
 * Groups two maps from integer keys to integer arrays: good and neutral.
 */
namespace Tortarix.Theory.Harmonies;

public sealed record ChordTransitionTable (
    Dictionary<int, int[]> GoodTransitions,
    Dictionary<int, int[]> NeutralTransitions
);
