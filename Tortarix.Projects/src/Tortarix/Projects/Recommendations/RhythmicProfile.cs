using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
namespace Tortarix.Projects.Recommendations;

/// <summary>
/// Describes the rhythmic character of a pattern as an aggregate: dominant note duration,
/// duration distribution, average phrase length and note density.
/// </summary>
public sealed record RhythmicProfile
{
    /// <summary>
    /// Patterns with fewer events than this are treated as too sparse to profile, so Compute
    /// returns Default for them.
    /// </summary>
    private const int MinimumEventCount = 3;

    /// <summary>
    /// The five distribution slots line up with SequencerClock.Durations only when that array also
    /// has five entries. BlendWithGenre relies on these lengths matching.
    /// </summary>
    public static readonly RhythmicProfile Default = new(
        DominantDuration: 480,
        DurationDistribution: new[] { 0f, 0f, 1f, 0f, 0f },
        AveragePhraseLengthNotes: 4,
        NoteDensity: 4.0f);
    public long DominantDuration { get; init; }
    public float[] DurationDistribution { get; init; }
    public int AveragePhraseLengthNotes { get; init; }
    public float NoteDensity { get; init; }

    public RhythmicProfile(long DominantDuration, float[] DurationDistribution, int AveragePhraseLengthNotes, float NoteDensity)
    {
        this.DominantDuration = DominantDuration;
        this.DurationDistribution = DurationDistribution;
        this.AveragePhraseLengthNotes = AveragePhraseLengthNotes;
        this.NoteDensity = NoteDensity;
    }

    public void Deconstruct(out long DominantDuration, out float[] DurationDistribution, out int AveragePhraseLengthNotes, out float NoteDensity)
    {
        DominantDuration = this.DominantDuration;
        DurationDistribution = this.DurationDistribution;
        AveragePhraseLengthNotes = this.AveragePhraseLengthNotes;
        NoteDensity = this.NoteDensity;
    }

    public RhythmicProfile BlendWithGenre(float[] genreWeights, float genreInfluence = 0.3f)
    {
        int i;
        // When the lengths differ, the profile is returned unchanged instead of blending
        // misaligned slots.
        if (genreWeights.Length != DurationDistribution.Length)
            return this;

        var blended = new float[DurationDistribution.Length];
        float sum = 0f;
        for (i = 0; i < blended.Length; i++)
        {
            // Mixes the two distributions linearly. With an influence of 0.3, a slot at 1 and a
            // genre weight at 0 gives 0.7.
            blended[i] = DurationDistribution[i] * (1f - genreInfluence) + genreWeights[i] * genreInfluence;
            sum += blended[i];
        }

        // Renormalising makes the slots sum to 1. If every slot is zero, the sum is zero and the
        // array is left as zeros to avoid dividing by zero.
        if (sum > 0f)
            for (i = 0; i < blended.Length; i++)
                blended[i] /= sum;

        return this with { DurationDistribution = blended };
    }

    /// <summary>
    /// Computes a rhythmic profile from a pattern. Returns Default if fewer than 3 events exist.
    /// </summary>
    public static RhythmicProfile Compute(Pattern pattern, long barLengthTicks)
    {
        if (pattern.Events.Count < MinimumEventCount)
            return Default;

        var durations = SequencerClock.Durations;
        var durationCounts = new int[durations.Length];

        // First pass: accumulate duration counts.
        foreach (var e in pattern.Events)
        {
            // Each event is counted under the nearest standard duration. An equal-distance tie
            // goes to the earlier index.
            int bestDuration = FindNearestDuration(e.DurationTicks, durations);
            durationCounts[bestDuration]++;
        }

        // Compute duration distribution.
        int totalEvents = pattern.Events.Count;
        var distribution = new float[durations.Length];
        for (var i = 0; i < durations.Length; i++)
        {
            float normalized = (float)durationCounts[i] / totalEvents;
            distribution[i] = normalized;
        }

        // Compute dominant duration.
        int dominantIdx = 0;
        // The strict greater-than comparison means a tie in counts keeps the earlier duration as
        // the dominant one.
        for (int i = 1; i < durationCounts.Length; i++)
        {
            if (durationCounts[i] > durationCounts[dominantIdx])
                dominantIdx = i;
        }

        // Compute note density.
        float barCount = Math.Max(1f, (float)pattern.LengthTicks / barLengthTicks);
        float density = totalEvents / barCount;

        // Compute phrase length via rest detection.
        int phraseLength = ComputePhraseLengthNotes(pattern);

        return new RhythmicProfile(
            DominantDuration: durations[dominantIdx],
            DurationDistribution: distribution,
            AveragePhraseLengthNotes: phraseLength,
            NoteDensity: density);
    }

    /// <summary>
    /// Finds the index of the nearest duration value to the given target.
    /// </summary>
    private static int FindNearestDuration(long target, long[] durations)
    {
        int nearestIdx = 0;
        long minDiff = Math.Abs(target - durations[0]);

        for (int i = 1; i < durations.Length; i++)
        {
            long diff = Math.Abs(target - durations[i]);
            if (diff < minDiff)
            {
                minDiff = diff;
                nearestIdx = i;
            }
        }

        return nearestIdx;
    }

    /// <summary>
    /// Computes average phrase length in notes by detecting rest boundaries (gaps of at least 480 ticks).
    /// </summary>
    private static int ComputePhraseLengthNotes(Pattern pattern)
    {
        var events = pattern.EventsOrdered().ToList();
        if (events.Count < 2) return events.Count;

        var phraseLengths = new List<int>();
        int currentPhraseLength = 1;

        for (int i = 1; i < events.Count; i++)
        {
            // A negative gap means the notes overlap, and it always continues the current phrase.
            long gap = events[i].StartTick - events[i - 1].EndTick;
            if (gap >= 480) // Rest boundary detected
            {
                phraseLengths.Add(currentPhraseLength);
                currentPhraseLength = 1;
            }
            else
            {
                currentPhraseLength++;
            }
        }

        phraseLengths.Add(currentPhraseLength); // Don't forget the last phrase

        // Return the average phrase length, at least 2 notes
        int totalNotes = 0;
        foreach (int len in phraseLengths)
            totalNotes += len;

        // Integer division rounds down, and the result is never below 2. For example, phrases of 3
        // and 4 notes give 3.
        return Math.Max(2, totalNotes / phraseLengths.Count);
    }
}
