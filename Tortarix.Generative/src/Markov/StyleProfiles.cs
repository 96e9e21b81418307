namespace Tortarix.Generative.Markov;

/// <summary>
/// Pre-built Markov chain profiles for different musical styles.
/// Degree transitions are expressed as weighted target degrees that the chain will learn.
/// </summary>
public static class StyleProfiles
{
    /// <summary>
    /// Arpeggiated style: ascending and descending scale runs with occasional leaps.
    /// </summary>
    public static MarkovChain Arpeggiated()
    {
        // Defaults to order 1, so these profiles hold only single-degree states.
        var chain = new MarkovChain();

        // From degree 1: favour the third and fifth
        chain.AddTransitions(1, (3, 35), (5, 35), (2, 10), (4, 10), (6, 10));
        chain.AddTransitions(2, (1, 25), (3, 30), (5, 20), (4, 15), (7, 10));
        chain.AddTransitions(3, (5, 35), (1, 30), (4, 15), (6, 10), (2, 10));
        chain.AddTransitions(4, (5, 30), (3, 25), (1, 20), (6, 15), (2, 10));
        chain.AddTransitions(5, (1, 30), (3, 30), (6, 15), (4, 15), (7, 10));
        chain.AddTransitions(6, (5, 25), (1, 25), (4, 20), (3, 15), (7, 15));
        chain.AddTransitions(7, (1, 45), (5, 20), (3, 15), (6, 10), (2, 10));

        return chain;
    }

    /// <summary>
    /// Bass line style: chord-tone-heavy, lots of root motion, moderate steps.
    /// </summary>
    public static MarkovChain BassLine()
    {
        var chain = new MarkovChain();

        // Degrees 5 and 1 take the largest share of each row, favouring root and fifth motion.
        chain.AddTransitions(1, (5, 35), (3, 20), (4, 20), (7, 15), (2, 10));
        chain.AddTransitions(2, (5, 30), (1, 30), (3, 20), (4, 10), (7, 10));
        chain.AddTransitions(3, (1, 35), (4, 25), (5, 20), (2, 10), (6, 10));
        chain.AddTransitions(4, (5, 35), (1, 25), (3, 20), (7, 10), (6, 10));
        chain.AddTransitions(5, (1, 40), (4, 25), (6, 15), (3, 10), (2, 10));
        chain.AddTransitions(6, (5, 30), (4, 25), (1, 20), (7, 15), (3, 10));
        chain.AddTransitions(7, (1, 50), (5, 20), (4, 15), (3, 10), (6, 5));

        return chain;
    }

    /// <summary>
    /// Conjunct style: smooth, mostly stepwise motion with occasional thirds.
    /// </summary>
    public static MarkovChain Conjunct()
    {
        var chain = new MarkovChain();

        // Most weight goes to neighbours a step away, with 7 and 1 treated as adjacent.
        chain.AddTransitions(1, (2, 40), (7, 25), (3, 15), (5, 10), (4, 10));
        chain.AddTransitions(2, (1, 30), (3, 40), (4, 10), (7, 10), (5, 10));
        chain.AddTransitions(3, (2, 35), (4, 35), (1, 10), (5, 15), (6, 5));
        chain.AddTransitions(4, (3, 30), (5, 35), (2, 15), (6, 10), (1, 10));
        chain.AddTransitions(5, (4, 25), (6, 30), (1, 20), (3, 15), (7, 10));
        chain.AddTransitions(6, (5, 30), (7, 30), (4, 15), (1, 15), (2, 10));
        chain.AddTransitions(7, (1, 45), (6, 25), (5, 15), (2, 10), (3, 5));

        return chain;
    }

    /// <summary>
    /// Each weight is the number of times a single transition is recorded; a weight of zero or less
    /// adds nothing.
    /// </summary>
    private static void AddTransitions(this MarkovChain chain, int fromDegree,
        params (int ToDegree, int Weight)[] transitions)
    {
        foreach (var (toDegree, weight) in transitions)
        {
            for (var i = 0; i < weight; i++)
                chain.AddTransition(fromDegree, toDegree);
        }
    }
}
