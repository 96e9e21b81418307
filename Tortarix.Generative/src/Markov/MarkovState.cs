/*
 * Packs a sequence of scale degrees into one long so it can act as an equatable, hashable key;
 * equality and hashing compare only that packed value.
 */
namespace Tortarix.Generative.Markov;

internal readonly struct MarkovState : IEquatable<MarkovState>
{
    internal readonly long Encoded;

    public MarkovState(IReadOnlyList<int> degrees)
    {
        long value = 0;

        for (int index = 0; index < degrees.Count; index++)
        {
            // Each degree takes two decimal digits: degrees 3, 5, 1 give ((3*100)+5)*100+1 =
            // 30501.
            value = (value * 100) + degrees[index];
        }

        Encoded = value;
    }

    public MarkovState(int singleDegree)
    {
        Encoded = singleDegree;
    }

    public bool Equals(MarkovState other) => Encoded == other.Encoded;

    public override bool Equals(object? obj) =>
        obj is MarkovState other && Equals(other);

    public override int GetHashCode() => Encoded.GetHashCode();
}
