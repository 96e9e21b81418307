using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.UI.Harmony.Chords;

/// <summary>A rewritten progression offered by "Fix to Key": the chords by position, and its menu text.</summary>
internal sealed record ProgressionSuggestion(IReadOnlyList<Chord> Chords, string Label);

/// <summary>
/// Brings a progression back into its key: every chord with a tone outside the key is swapped for
/// a diatonic chord, the chords in key stay where they are.
/// </summary>
internal static class ProgressionFixer
{
    /// <summary>
    /// Up to <paramref name="max"/> fixes, best first; none when every chord is in the key.
    /// Fix n swaps each stray chord for its n-th best diatonic stand-in: most shared tones, then
    /// the same chord size (triad, seventh, ninth), then the nearest root.
    /// </summary>
    public static List<ProgressionSuggestion> Suggest(MusicalKey key, List<Chord> chords, int max)
    {
        var stray = new Dictionary<int, List<Chord>>();
        for (int i = 0; i < chords.Count; i++)
        {
            if (!FitsKey(chords[i], key))
                stray[i] = RankReplacements(chords[i], key);
        }

        var suggestions = new List<ProgressionSuggestion>();
        if (stray.Count == 0) return suggestions;

        int rank = 0;
        while (suggestions.Count < max && stray.Values.Any(c => rank < c.Count))
        {
            var fixedChords = new List<Chord>(chords);
            var changes = new List<string>();
            foreach (var (index, candidates) in stray)
            {
                var pick = candidates[Math.Min(rank, candidates.Count - 1)];
                fixedChords[index] = pick;
                changes.Add($"{ChordFormatting.FormatChordName(chords[index], key)} → {ChordFormatting.FormatChordName(pick, key)}");
            }
            rank++;

            // Ranks past a chord's list repeat its last stand-in, which can repeat a whole fix.
            if (suggestions.Any(s => s.Chords.SequenceEqual(fixedChords))) continue;
            suggestions.Add(new ProgressionSuggestion(fixedChords, string.Join(", ", changes)));
        }

        return suggestions;
    }

    private static bool FitsKey(Chord chord, MusicalKey key) =>
        chord.PitchClasses().All(key.Scale.Contains);

    private static List<Chord> RankReplacements(Chord chord, MusicalKey key)
    {
        var tones = chord.PitchClasses();
        var candidates = new[] { ChordComplexity.Triads, ChordComplexity.Sevenths, ChordComplexity.Ninths }
            .SelectMany(c => key.DiatonicChords(c))
            .Distinct()
            .Select(c => (Chord: c,
                Shared: c.PitchClasses().Count(tones.Contains),
                RootDistance: SemitoneDistance(c.Root, chord.Root),
                SizeDifference: Math.Abs(c.Intervals.Length - chord.Intervals.Length)))
            .Where(c => c.Shared > 0 || c.RootDistance <= 2)
            .OrderByDescending(c => c.Shared)
            .ThenBy(c => c.SizeDifference)
            .ThenBy(c => c.RootDistance)
            .Select(c => c.Chord);
        // One stand-in per root keeps the fixes apart: C and Cmaj7 count as the same move.
        return [.. candidates.DistinctBy(c => c.Root)];
    }

    private static int SemitoneDistance(Tortarix.Theory.Core.PitchClass a, Tortarix.Theory.Core.PitchClass b)
    {
        int diff = Math.Abs((int)a - (int)b) % 12;
        return Math.Min(diff, 12 - diff);
    }
}
