using Tortarix.Generative.Selection;
using Tortarix.Theory.Harmonies;

namespace Tortarix.Generative.Composed;

public static partial class RoleRealizer
{
    /// <summary>
    /// Draws the 1-based degree for <paramref name="role"/> from its pool, kept to the key's
    /// <paramref name="degreeCount"/> degrees: each candidate is scored by how well the previous
    /// degree moves into it, and the softmax at <paramref name="temperature"/> picks one.
    /// </summary>
    private static int ChooseDegree(
        HarmonicRole role,
        int? previousDegree,
        ChordTransitionTable transitions,
        int degreeCount,
        float temperature,
        Random random)
    {
        int[] pool = Array.FindAll(PoolFor(role), d => d <= degreeCount);
        var scores = new float[pool.Length];
        for (int i = 0; i < pool.Length; i++)
        {
            scores[i] = ScoreDegree(previousDegree, pool[i], transitions);
        }

        return pool[SoftmaxSelection.Pick(scores, temperature, random)];
    }
}
