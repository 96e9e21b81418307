using System.Collections.Immutable;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;

namespace Tortarix.Generative.Markov;

/// <summary>
/// Configuration for the Markov chain generator.
/// </summary>
public sealed record MarkovChainOptions
{
    /// <summary>The pitch transition chain. If null, uses scale-aware uniform transitions.</summary>
    public MarkovChain? Chain { get; init; }

    /// <summary>Optional rhythm chain. If null, uses density-weighted grid selection.</summary>
    public MarkovChain? RhythmChain { get; init; }

    /// <summary>Optional duration weights for rhythm selection (when no RhythmChain).</summary>
    public ImmutableArray<float> RhythmWeights { get; init; } = [];

    /// <summary>Temperature controlling transition randomness. 1.0 = neutral, low = predictable.</summary>
    public float Temperature { get; init; } = 1f;
}

/// <summary>
/// Generates melodies using a Markov chain of scale degree transitions.
/// Optionally uses a second Markov chain for rhythmic duration selection.
/// </summary>
public sealed class MarkovChainGenerator : IMelodyGenerator
{
    private readonly MarkovChainOptions _options;
    private MarkovChain? _chain;
    private MarkovChain? _rhythmChain;

    public MarkovChainGenerator(MarkovChainOptions? options = null)
    {
        _options = options ?? new MarkovChainOptions();
        _chain = _options.Chain;
        _rhythmChain = _options.RhythmChain;
    }

    public IReadOnlyList<NoteEvent> Generate(GenerationContext context, Random random)
    {
        // Generation requires a chain from the options or from TrainFrom; there is no built-in
        // default chain.
        var chain = _chain
                    ?? throw new InvalidOperationException(
                        "No Markov chain available. Provide one via MarkovChainOptions.Chain or call TrainFrom first.");

        if (context.ScaleNotesInRange().Count == 0)
            return [];

        var grid = context.RhythmGrid;
        var durationWeights = _options.RhythmWeights.IsDefaultOrEmpty
            ? WeightedSelection.CreateUniformWeights(grid.Length)
            : _options.RhythmWeights;

        var events = new List<NoteEvent>();
        var knownDegrees = chain.KnownDegrees;
        var currentDegree = knownDegrees.Count > 0
            ? knownDegrees[random.Next(knownDegrees.Count)]
            : 1;

        // Starts in the octave holding the midpoint of the range; a range of 60 to 84 gives
        // midpoint 72 and octave 5.
        var currentOctave = (context.LowMidi + context.HighMidi) / 2 / 12 - 1;
        long currentTick = 0;

        // Sliding window of recent degree history for higher-order chain lookup
        var melodyHistory = new List<int> { currentDegree };

        // Track rhythm state for rhythm chain
        var rhythmHistory = 0; // 1-based grid index of the previous duration, 0 = no prior duration

        while (currentTick < context.LengthTicks)
        {
            // 1. Select duration via rhythm chain or weighted selection
            long duration;
            var rhythmChain = _rhythmChain ?? _options.RhythmChain;
            if (rhythmChain is not null && rhythmHistory > 0)
            {
                var nextDurationDegree = rhythmChain.NextDegree(rhythmHistory, random, _options.Temperature);
                // Map degree back to grid index (1-based degree → 0-based index)
                var durationIndex = Math.Clamp(nextDurationDegree - 1, 0, grid.Length - 1);
                duration = grid[durationIndex];
                rhythmHistory = nextDurationDegree;
            }
            else
            {
                duration = WeightedSelection.PickWeighted(grid, durationWeights, random);
                // Converts the picked duration back to its 1-based grid position so the rhythm
                // chain can follow on from it next time.
                rhythmHistory = FindClosestGridIndex(duration, grid) + 1;
            }

            // Stops rather than trimming, so no note runs past the end and the last stretch may
            // stay silent.
            if (currentTick + duration > context.LengthTicks)
                break;

            // Convert degree to actual pitch in range
            var pitchClass = context.Scale.GetDegree(currentDegree);
            var note = FindClosestInRange(pitchClass, currentOctave, context.LowMidi, context.HighMidi);
            // When the pitch fits nowhere in range, time still advances and the melody still moves
            // on, leaving a rest of that length.
            if (note is null)
            {
                currentDegree = chain.NextDegree(melodyHistory, random, _options.Temperature);
                melodyHistory.Add(currentDegree);
                // Keeps at most Order degrees, the longest history the chain can match.
                if (melodyHistory.Count > chain.Order) melodyHistory.RemoveAt(0);
                currentTick += duration;
                continue;
            }

            var velocity = VaryVelocity(context.BaseVelocity, random);

            events.Add(new NoteEvent(
                Note: note.Value,
                StartTick: currentTick,
                DurationTicks: duration,
                Velocity: velocity
            ));

            // Following the placed note's octave keeps successive notes near each other instead of
            // jumping back to the range midpoint.
            currentOctave = note.Value.Octave;

            // Transition to next degree using the order-aware history
            currentDegree = chain.NextDegree(melodyHistory, random, _options.Temperature);
            melodyHistory.Add(currentDegree);
            if (melodyHistory.Count > chain.Order) melodyHistory.RemoveAt(0);
            currentTick += duration;
        }

        return events;
    }

    /// <summary>
    /// Train from an analyzed pattern, enabling style-informed generation.
    /// Optionally specify a higher order for richer context.
    /// </summary>
    public void TrainFrom(Pattern pattern, Theory.Scales.Scale scale)
    {
        TrainFrom(pattern, scale, order: 1);
    }

    /// <summary>
    /// Train from an analyzed pattern with a specific chain order.
    /// Order 1 = bigram (likely same as existing profiles), 2 = trigram, 3 = 4-gram.
    /// Higher orders capture more context but need more training data.
    /// </summary>
    public void TrainFrom(Pattern pattern, Theory.Scales.Scale scale, int order)
    {
        var events = pattern.EventsOrdered().ToList();

        // Fall back to lower order if data is insufficient
        var effectiveOrder = order;
        // Lowers the order until there are enough events for at least one transition, never going
        // below order 1.
        while (effectiveOrder > 1 && events.Count < effectiveOrder + 1)
            effectiveOrder--;

        _chain = new MarkovChain(effectiveOrder);
        _chain.Train(events, scale);

        // Build a rhythm chain from duration sequences (order 1 for simplicity)
        // Use scale-aware constraints matching a one-bar reference context
        var referenceContext = new GenerationContext
        {
            Scale = scale, LowMidi = 60, HighMidi = 84,
            LengthTicks = 1920
        };
        // Grid taken from a fixed reference context, so trained duration degrees may not line up
        // with the grid of a later generation context.
        var grid = referenceContext.RhythmGrid;

        var durationDegrees = events.Select(e => FindClosestGridIndex(e.DurationTicks, grid) + 1).ToList();
        if (durationDegrees.Count >= effectiveOrder + 1)
        {
            _rhythmChain = new MarkovChain(1);
            for (var i = 1; i < durationDegrees.Count; i++)
            {
                _rhythmChain.AddTransition(durationDegrees[i - 1], durationDegrees[i]);
            }
        }
    }

    /// <summary>
    /// On ties the earlier grid entry wins because only a strictly smaller distance replaces the
    /// best.
    /// </summary>
    private static int FindClosestGridIndex(long duration, ImmutableArray<long> grid)
    {
        var best = 0;
        var bestDist = Math.Abs(grid[0] - duration);
        for (var i = 1; i < grid.Length; i++)
        {
            var dist = Math.Abs(grid[i] - duration);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = i;
            }
        }
        return best;
    }

    private static Note? FindClosestInRange(PitchClass pitch, int preferredOctave, int lowMidi, int highMidi)
    {
        // Alternates upward and downward in octaves, preferring the higher note at equal offset,
        // and searches at most four octaves either way.
        for (var offset = 0; offset <= 4; offset++)
        {
            var up = preferredOctave + offset;
            var upNote = new Note(pitch, up);
            if (upNote.MidiNote >= lowMidi && upNote.MidiNote <= highMidi)
                return upNote;

            var down = preferredOctave - offset;
            var downNote = new Note(pitch, down);
            if (downNote.MidiNote >= lowMidi && downNote.MidiNote <= highMidi)
                return downNote;
        }

        return null;
    }

    private static float VaryVelocity(float baseVelocity, Random random)
    {
        // Varies velocity by up to ±0.05, then clamps so a note never falls silent or exceeds full
        // velocity.
        var variation = (float)(random.NextDouble() * 2 - 1) * 0.05f;
        return Math.Clamp(baseVelocity + variation, 0.05f, 1.0f);
    }
}
