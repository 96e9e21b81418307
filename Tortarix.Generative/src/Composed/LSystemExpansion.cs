using System.Collections.Immutable;
using Tortarix.Generative.Motif;
using Tortarix.Generative.Selection;

namespace Tortarix.Generative.Composed;

/// <summary>
/// Iteratively expands a seed motif by sampling productions from a user-supplied rule table,
/// applying the sampled production's operator chain to every current instance.
/// Selection uses temperature-driven softmax over log-weights, so a high <c>temperature</c> gives
/// near-uniform sampling over productions and a low <c>temperature</c> picks the highest-weighted
/// production (approaching greedy).
/// </summary>
public static class LSystemExpansion
{
    /// <summary>
    /// Expand the seed motif for <paramref name="iterations"/> rule-application rounds,
    /// clamped to between 1 and 2. Each round samples one production and applies its
    /// operator chain to every instance produced by the previous round. If there are no
    /// productions or the seed motif is empty, the result is just the seed.
    /// </summary>
    public static ImmutableArray<MotifInstance> Expand(
        PitchMotif seedMotif,
        RhythmicCell seedCell,
        ImmutableArray<MotifProduction> productions,
        int iterations,
        float temperature,
        Random random)
    {
        // A default array counts as empty here, and an empty seed returns before any sampling, so
        // random is not advanced.
        if (productions.IsDefaultOrEmpty || seedMotif.Count == 0)
        {
            return ImmutableArray.Create(new MotifInstance(seedMotif, seedCell, new MotifOperator.Identity()));
        }

        // Rounds are clamped to one or two, so iterations of 0, a negative value or 5 all still
        // run at least one round and never more than two.
        int n = Math.Clamp(iterations, 1, 2);

        List<MotifInstance> current = new() { new MotifInstance(seedMotif, seedCell, new MotifOperator.Identity()) };

        for (int round = 0; round < n; round++)
        {
            MotifProduction production = PickProduction(productions, temperature, random);

            // Every parent yields one child per operator, so two rounds of the four-operator rule
            // turn one seed into 4 × 4 = 16 instances.
            List<MotifInstance> next = new(current.Count * production.Length);

            foreach (MotifInstance parent in current)
            {
                // All parents in a round share the same sampled production, so a whole generation
                // grows by one rule, not a mix.
                foreach (MotifOperator op in production.Operators)
                {
                    (PitchMotif motif, RhythmicCell cell) = op.Apply(parent.Motif, parent.Cell);
                    // Origin records only the operator that made this child, not the chain of
                    // earlier rounds.
                    next.Add(new MotifInstance(motif, cell, op));
                }
            }

            current = next;
        }

        return ImmutableArray.CreateRange(current);
    }

    private static MotifProduction PickProduction(
        ImmutableArray<MotifProduction> productions,
        float temperature,
        Random random)
    {
        // Up to 32 weights go on the stack; larger tables fall back to a heap array so a big rule
        // table cannot overflow the stack.
        Span<float> logWeights = productions.Length <= 32
            ? stackalloc float[productions.Length]
            : new float[productions.Length];

        for (int i = 0; i < productions.Length; i++)
        {
            // Weights are floored at 1e-6 so a zero or negative weight gives a very negative log
            // instead of negative infinity or NaN, leaving that rule just unlikely. Log(0.30) is
            // about -1.20 and Log(0.20) about -1.61.
            logWeights[i] = (float)Math.Log(Math.Max(productions[i].Weight, 1e-6f));
        }

        return productions[SoftmaxSelection.Pick(logWeights, temperature, random)];
    }

    /// <summary>
    /// A reasonable default rule table: rules are kept simple and obviously listenable so a
    /// genre author can override them with their own profile without rewriting the engine.
    /// </summary>
    public static ImmutableArray<MotifProduction> DefaultProductions { get; } = ImmutableArray.Create(
        // A → A T_2 (echo, two steps up)
        new MotifProduction(
            ImmutableArray.Create<MotifOperator>(
                new MotifOperator.Identity(),
                new MotifOperator.Transpose(2)),
            Weight: 0.30f),

        // A → A N (inversion around the first pitch)
        new MotifProduction(
            ImmutableArray.Create<MotifOperator>(
                new MotifOperator.Identity(),
                new MotifOperator.Invert(0)),
            Weight: 0.20f),

        // A → A V T_5 A (original, variation, transposition, original again)
        new MotifProduction(
            ImmutableArray.Create<MotifOperator>(
                new MotifOperator.Identity(),
                new MotifOperator.Vary(),
                new MotifOperator.Transpose(5),
                new MotifOperator.Identity()),
            Weight: 0.30f),

        // A → A' A (augmented version, then the original)
        new MotifProduction(
            ImmutableArray.Create<MotifOperator>(
                new MotifOperator.Augment(),
                new MotifOperator.Identity()),
            Weight: 0.20f));
}
