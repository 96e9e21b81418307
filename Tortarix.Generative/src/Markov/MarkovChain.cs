using System.Collections.Immutable;
using Tortarix.Theory.Core;

namespace Tortarix.Generative.Markov;

/// <summary>
/// Variable-order Markov chain for degree sequence generation.
/// Order 1: P(next | current) — bigram
/// Order 2: P(next | current, previous) — trigram
/// Order 3: P(next | current, prev2, prev1) — 4-gram
/// </summary>
public sealed class MarkovChain
{
    /// <summary>
    /// Maps each history state to a count per next degree; counts only grow, so sampling weight is
    /// proportional to how often a transition was recorded.
    /// </summary>
    private readonly Dictionary<MarkovState, Dictionary<int, int>> _transitions = [];

    public MarkovChain(int order = 1)
    {
        // Only orders 1 to 3 are accepted; callers that ask for more must lower the order
        // themselves, as TrainFrom does when data is short.
        if (order is < 1 or > 3)
            throw new ArgumentOutOfRangeException(nameof(order), "Order must be 1, 2, or 3");
        Order = order;
    }

    /// <summary>All known degree values in the chain.</summary>
    public IReadOnlyList<int> KnownDegrees =>
        _transitions.Keys.Select(s => (int)(s.Encoded % 100)).Distinct().ToList();

    public int Order { get; }

    /// <summary>Record a degree-to-degree transition in the chain.</summary>
    public void AddTransition(int fromDegree, int toDegree)
    {
        // Records a first-order state only, even on a chain built with a higher order, so
        // NextDegree finds it through its fallback to shorter histories.
        AddTransitionInternal(new MarkovState(fromDegree), toDegree);
    }

    /// <summary>
    /// Build a first-order chain from a transition profile.
    /// </summary>
    public static MarkovChain FromProfile(
        System.Collections.Immutable.ImmutableDictionary<int, System.Collections.Immutable.ImmutableArray<(int ToDegree, float Weight)>> profile)
    {
        var chain = new MarkovChain(1);

        foreach (var (fromDegree, transitions) in profile)
        {
            foreach (var (toDegree, weight) in transitions)
            {
                // The first copy is always added, so any weight below 0.01 still yields a count of
                // one rather than vanishing; a weight of 0.35 gives 35 copies in total.
                chain.AddTransition(fromDegree, toDegree);
                // Boost count proportionally to weight
                var copies = (int)(weight * 100);
                for (var i = 1; i < copies; i++)
                    chain.AddTransition(fromDegree, toDegree);
            }
        }

        return chain;
    }

    /// <summary>
    /// Generate the next degree, optionally using history for higher-order chains.
    /// </summary>
    public int NextDegree(IReadOnlyList<int> recentHistory, Random random, float temperature = 1f)
    {
        // Try to find a match at the highest order first, falling back
        for (var order = Math.Min(recentHistory.Count, Order); order >= 1; order--)
        {
            // Takes the last `order` entries of the history, oldest first; with history [1,3,5]
            // and order 2 the slice is [3,5].
            var historySlice = new int[order];
            for (var i = 0; i < order; i++)
                historySlice[i] = recentHistory[recentHistory.Count - order + i];

            var state = new MarkovState(historySlice);
            if (_transitions.TryGetValue(state, out var targets) && targets.Count > 0)
                return SampleFrom(targets, random, temperature);
        }

        // Fallback: uniform random from all known degrees
        var all = _transitions.Values.SelectMany(d => d.Keys).Distinct().ToList();
        // An empty chain has no targets at all, so degree 1 is returned as a neutral default.
        return all.Count > 0 ? all[random.Next(all.Count)] : 1;
    }

    /// <summary>
    /// Generate from a single current degree (backward-compatible, uses the most recent state).
    /// </summary>
    public int NextDegree(int currentDegree, Random random, float temperature = 1f)
    {
        return NextDegree([currentDegree], random, temperature);
    }

    /// <summary>
    /// Convert a learned chain back to a transition profile (first-order only).
    /// </summary>
    public System.Collections.Immutable.ImmutableDictionary<int, System.Collections.Immutable.ImmutableArray<(int, float)>> ToProfile()
    {
        var builder = System.Collections.Immutable.ImmutableDictionary
            .CreateBuilder<int, System.Collections.Immutable.ImmutableArray<(int, float)>>();

        foreach (var (state, targets) in _transitions)
        {
            // Uses the whole encoded state as the degree, which matches the source degree only for
            // first-order states.
            var fromDegree = (int)state.Encoded;
            // Counts are at least one per stored target, so the total is never zero and every
            // normalized weight lies in (0, 1].
            var total = (float)targets.Values.Sum();
            var normalized = targets
                .Select(kvp => (kvp.Key, kvp.Value / total))
                .ToImmutableArray();
            builder[fromDegree] = normalized;
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Train from a sequence of note events (e.g., from an analyzed MIDI file).
    /// Maps note pitches to scale degrees, then builds transition counts.
    /// </summary>
    public void Train(IEnumerable<Sequencer.Model.NoteEvent> events, Theory.Scales.Scale scale)
    {
        var ordered = events.OrderBy(e => e.StartTick).ToList();
        // Needs at least Order + 1 events to form one full history plus a next degree; shorter
        // input leaves the chain unchanged.
        if (ordered.Count < Order + 1) return;

        var degrees = ordered.Select(e => PitchToDegree(e.Note.Pitch, scale)).ToList();

        // Each position from Order onward is paired with the Order degrees before it; ten events
        // at order 2 give eight transitions.
        for (var i = Order; i < degrees.Count; i++)
        {
            var history = degrees.GetRange(i - Order, Order);
            var state = new MarkovState(history);
            var nextDegree = degrees[i];
            AddTransitionInternal(state, nextDegree);
        }
    }

    /// <summary>Map a pitch class to the closest scale degree index (1-based).</summary>
    internal static int PitchToDegree(PitchClass pitch, Theory.Scales.Scale scale)
    {
        for (var d = 1; d <= scale.DegreeCount; d++)
        {
            if (scale.GetDegree(d) == pitch) return d;
        }

        // If not in scale, find the closest degree by snapping
        var snapped = scale.SnapToScale(new Theory.Core.Note(pitch, 4));
        for (var d = 1; d <= scale.DegreeCount; d++)
        {
            if (scale.GetDegree(d) == snapped.Pitch) return d;
        }

        // Falls back to the first degree when even the snapped pitch is not found among the scale
        // degrees.
        return 1;
    }

    private void AddTransitionInternal(MarkovState state, int toDegree)
    {
        if (!_transitions.TryGetValue(state, out var targets))
        {
            targets = [];
            _transitions[state] = targets;
        }

        // A missing key leaves count at 0, so a new target starts at 1.
        targets.TryGetValue(toDegree, out var count);
        targets[toDegree] = count + 1;
    }

    private static int SampleFrom(Dictionary<int, int> targets, Random random, float temperature)
    {
        var entries = targets.ToList();

        var adjusted = new float[entries.Count];
        for (var i = 0; i < entries.Count; i++)
        {
            // Raising counts to 1/temperature sharpens the distribution below 1 and flattens it
            // above; at 0.5, counts 2 and 4 become 4 and 16.
            adjusted[i] = temperature == 1f
                ? entries[i].Value
                : MathF.Pow(entries[i].Value, 1f / temperature);
        }

        var total = adjusted.Sum();
        var roll = (float)(random.NextDouble() * total);
        var cumulative = 0f;

        for (var i = 0; i < entries.Count; i++)
        {
            cumulative += adjusted[i];
            // Strict less-than keeps a roll of exactly zero on the first entry and never picks an
            // entry whose weight is zero.
            if (roll < cumulative)
                return entries[i].Key;
        }

        // Guards against float rounding leaving the roll at or above the final cumulative sum.
        return entries[^1].Key;
    }
}
