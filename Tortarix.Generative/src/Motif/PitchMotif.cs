/*
 * Holds a motif as an immutable array of integer pitch offsets, plus its length.
 */
using System.Collections.Immutable;

namespace Tortarix.Generative.Motif;

public sealed record PitchMotif(ImmutableArray<int> Offsets)
{
    public int Count => Offsets.Length;
}
