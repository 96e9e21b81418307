/*
 * Picks one item by weight from parallel item and weight arrays, with a helper that builds equal
 * weights.
 */
using System;
using System.Collections.Immutable;

namespace Tortarix.Generative;

internal static class WeightedSelection
{
    public static ImmutableArray<float> CreateUniformWeights(int count)
    {
        var builder = ImmutableArray.CreateBuilder<float>(count);
        for (var i = 0; i < count; i++)
        {
            builder.Add(1f);
        }

        return builder.MoveToImmutable();
    }

    public static T PickWeighted<T>(ImmutableArray<T> items, ImmutableArray<float> weights, Random random)
    {
        var total = 0f;
        foreach (var w in weights)
        {
            total += w;
        }

        // The point falls in [0, total). For weights {1, 3} and a point of 2.5, the running sum
        // passes 1, then reaches 4 and selects item 1.
        var point = (float)(random.NextDouble() * total);
        var accumulated = 0f;
        for (var i = 0; i < items.Length; i++)
        {
            accumulated += weights[i];
            if (point < accumulated)
            {
                return items[i];
            }
        }

        // Reached when rounding leaves the point at or above the final sum, or when every weight
        // is zero.
        return items[items.Length - 1];
    }
}
