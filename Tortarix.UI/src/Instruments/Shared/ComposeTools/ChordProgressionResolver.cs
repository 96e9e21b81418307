using Tortarix.Catalog.Patterns;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core.Services;

namespace Tortarix.UI.Instruments.Shared.ComposeTools;

/// <summary>Turns a catalog progression (scale degrees) into chords of a key, and sorts the catalog by genre.</summary>
internal static class ChordProgressionResolver
{
    /// <summary>Beats a chord lasts when the progression gives no lengths: one 4/4 bar.</summary>
    private const double DefaultBeats = 4;

    /// <summary>
    /// One chord per degree, each with its length in ticks. A degree's quality comes from the
    /// parallel Qualities list (ChordQuality names); without one, the diatonic chord of that
    /// degree is built at <paramref name="complexity"/> (triads when null). The third parameter is
    /// this size: callers that follow no chord-size setting pass null.
    /// </summary>
    public static IReadOnlyList<(Chord Chord, long Ticks)> Resolve(
        ChordProgressionDefinition progression, MusicalKey key, ChordComplexity? complexity = null)
    {
        var scale = ScaleFor(progression.Tonality, key.Scale);
        var result = new List<(Chord, long)>(progression.Degrees.Length);
        for (int i = 0; i < progression.Degrees.Length; i++)
        {
            int degree = progression.Degrees[i];
            Chord chord = i < progression.Qualities.Length
                          && Enum.TryParse(progression.Qualities[i], ignoreCase: true, out ChordQuality quality)
                ? Chord.OfQuality(scale.GetDegree(degree), quality)
                : Chord.FromScaleDegree(scale, degree,
                    seventh: complexity == ChordComplexity.Sevenths, ninth: complexity == ChordComplexity.Ninths);
            double beats = i < progression.DurationBeats.Length && progression.DurationBeats[i] > 0
                ? progression.DurationBeats[i]
                : DefaultBeats;
            result.Add((chord, (long)Math.Round(beats * SequencerClock.TicksPerBeat)));
        }
        return result;
    }

    /// <summary>
    /// The scale a progression's degrees count in: the key's own, or, for a progression written
    /// in the other mode, the key's relative of that mode (a major one in F# minor counts on A
    /// major), so every chord it gives stays in the key.
    /// </summary>
    private static Scale ScaleFor(string? tonality, Scale key)
    {
        if (tonality is null || !Scale.ByName.TryGetValue(tonality, out var mode) || mode(key.Root).IsMinor == key.IsMinor)
            return key;
        for (int degree = 1; degree <= key.DegreeCount; degree++)
        {
            var relative = mode(key.GetDegree(degree));
            if (Enumerable.Range(1, relative.DegreeCount).All(d => key.Contains(relative.GetDegree(d))))
                return relative;
        }
        return key;
    }

    /// <summary>
    /// The progressions tagged with the genre, and the rest, each sorted by name; with no genre
    /// everything is in the rest.
    /// </summary>
    public static (List<ChordProgressionDefinition> Recommended, List<ChordProgressionDefinition> Others)
        GroupByGenre(IReadOnlyList<ChordProgressionDefinition> all, string? genreName)
    {
        if (string.IsNullOrEmpty(genreName))
            return ([], all.OrderBy(p => p.Name).ToList());

        var recommended = all.Where(p => p.Genres.Any(g => g.Equals(genreName, StringComparison.OrdinalIgnoreCase))).OrderBy(p => p.Name).ToList();
        var others = all.Where(p => !recommended.Contains(p)).OrderBy(p => p.Name).ToList();
        return (recommended, others);
    }
}
