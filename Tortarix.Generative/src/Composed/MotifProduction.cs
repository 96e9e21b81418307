using System.Collections.Immutable;

namespace Tortarix.Generative.Composed;

/// <summary>
/// One rule in the L-system's production table: a fixed-length sequence of
/// <see cref="MotifOperator"/>s, sampled with probability proportional to
/// <see cref="Weight"/>.
/// </summary>
/// <param name="Operators">The chain of operators that produce the rule's RHS from a LHS instance.</param>
/// <param name="Weight">Selection weight (non-negative). Larger = more likely.</param>
public sealed record MotifProduction(ImmutableArray<MotifOperator> Operators, float Weight)
{
    /// <summary>Number of operators in the chain.</summary>
    public int Length => Operators.Length;
}
