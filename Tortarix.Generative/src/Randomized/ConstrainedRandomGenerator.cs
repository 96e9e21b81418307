/*
 * Produces a random melody from the scale notes in the context's range. It walks a tick cursor and
 * draws each slot length from the rhythm grid by weight. It then decides whether the slot sounds
 * or rests, and for a sounding slot picks a pitch within a leap limit of the previous sounding
 * note and a jittered velocity. Default options apply when none are given, and an empty note pool
 * yields no events.
 */
using System.Collections.Immutable;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Midi;
using Tortarix.Theory.Core;

namespace Tortarix.Generative.Randomized;

/// <summary>
/// Defaults for the generator; empty RhythmWeights means every grid duration is equally likely.
/// </summary>
public sealed record ConstrainedRandomOptions
{
    public int MaxLeapSemitones { get; init; } = 7;
    public float NoteDensity { get; init; } = 0.6f;
    public float RestProbability { get; init; } = 0.15f;
    public ImmutableArray<float> RhythmWeights { get; init; } = ImmutableArray<float>.Empty;
    public float VelocityVariation { get; init; } = 0.1f;
}

public sealed class ConstrainedRandomGenerator : IMelodyGenerator
{
    private readonly ConstrainedRandomOptions _options;

    public ConstrainedRandomGenerator(ConstrainedRandomOptions? options = null)
    {
        _options = options ?? new ConstrainedRandomOptions();
    }

    public IReadOnlyList<NoteEvent> Generate(
        GenerationContext context,
        Random random)
    {
        IReadOnlyList<Note> notes = context.ScaleNotesInRange();

        if (notes.Count == 0)
        {
            return Array.Empty<NoteEvent>();
        }

        var result = new List<NoteEvent>();
        ImmutableArray<long> grid = context.RhythmGrid;
        // Weights pair with grid entries by index; when none are given, uniform weights are built
        // for the grid's length.
        ImmutableArray<float> weights = _options.RhythmWeights.IsDefaultOrEmpty
            ? WeightedSelection.CreateUniformWeights(grid.Length)
            : _options.RhythmWeights;

        // Updated only for sounding notes, so the leap limit is measured from the last note
        // played, across any rests.
        Note? previous = null;
        long cursor = 0;

        while (cursor < context.LengthTicks)
        {
            long duration = WeightedSelection.PickWeighted(grid, weights, random);

            // A drawn duration that would overrun the length ends generation outright, so the tail
            // stays silent rather than trying a shorter value.
            if (cursor + duration > context.LengthTicks)
            {
                break;
            }

            // Two separate draws decide the slot: it sounds only if it passes density and then
            // escapes the rest roll, so with defaults about 0.6 × 0.85 = 0.51 of slots hold notes.
            if (random.NextDouble() >= _options.NoteDensity)
            {
                cursor += duration;
                continue;
            }

            if (random.NextDouble() < _options.RestProbability)
            {
                cursor += duration;
                continue;
            }

            Note note = PickNote(notes, previous, random);
            float velocity = VaryVelocity(context.BaseVelocity, random);

            result.Add(new NoteEvent(
                note,
                cursor,
                duration,
                velocity));

            previous = note;
            cursor += duration;
        }

        return result;
    }

    private Note PickNote(
        IReadOnlyList<Note> pool,
        Note? previous,
        Random random)
    {
        // The first note, or a leap limit of zero or below, is picked uniformly from the whole
        // pool.
        if (!previous.HasValue || _options.MaxLeapSemitones <= 0)
        {
            return pool[random.Next(pool.Count)];
        }

        int prevMidi = previous.Value.MidiNote;
        var candidates = new List<Note>();

        foreach (Note note in pool)
        {
            if (Math.Abs(note.MidiNote - prevMidi) <= _options.MaxLeapSemitones)
            {
                candidates.Add(note);
            }
        }

        // If no note lies within the limit, the pick falls back to the whole pool, so the limit
        // can be exceeded.
        if (candidates.Count == 0)
        {
            return pool[random.Next(pool.Count)];
        }

        return candidates[random.Next(candidates.Count)];
    }

    private float VaryVelocity(float baseVelocity, Random random)
    {
        // The offset is uniform within ±VelocityVariation, e.g. base 0.7 with 0.1 gives 0.6 to 0.8
        // before clamping to 0.05 through 1.0.
        float offset = (float)(random.NextDouble() * 2.0 - 1.0) * _options.VelocityVariation;
        return Math.Clamp(baseVelocity + offset, 0.05f, 1.0f);
    }
}
