using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Projects.Recommendations;

/// <summary>
/// A chord detected at a specific tick position within a pattern.
/// </summary>
/// <param name="Tick">Tick position where the chord starts.</param>
/// <param name="Chord">The identified chord.</param>
internal readonly record struct DetectedChord(long Tick, Chord Chord);

/// <summary>
/// Extracts smart recommendation signals from any <see cref="ITrackPattern"/>.
/// <para>
/// Two extraction strategies:
/// <list type="bullet">
///   <item><description><b>Guitar patterns:</b> reads chords directly from <see cref="ChordEvent"/> records.</description></item>
///   <item><description><b>Melodic patterns:</b> detects chords from simultaneous note events.</description></item>
/// </list>
/// </para>
/// <para>
/// Chord progression patterns are configurable via
/// <see cref="SetCatalogProgressions"/> so projects can define their own
/// progression library. A built-in fallback catalog is used when no
/// custom patterns are loaded.
/// </para>
/// </summary>
internal static class PatternChordDetector
{
    /// <summary>
    /// Notes starting within this many ticks of each other are considered simultaneous.
    /// </summary>
    private const long SimultaneityWindow = 60;

    /// <summary>
    /// Minimum notes in a window to be considered a chord (vs. a melodic interval).
    /// </summary>
    private const int MinChordSize = 3;

    /// <summary>
    /// Built-in fallback progressions when no catalog patterns are configured.
    /// </summary>
    private static readonly int[][] BuiltInProgressions =
    [
        [1, 5, 6, 4],      // I-V-vi-IV
        [1, 4, 5, 1],      // I-IV-V-I
        [1, 6, 4, 5],      // I-vi-IV-V (50s)
        [6, 4, 1, 5],      // vi-IV-I-V
        [1, 5, 4, 1],      // I-V-IV-I
        [2, 5, 1, 1],      // ii-V-I-I
    ];

    private static IReadOnlyList<int[]> _progressions = BuiltInProgressions;

    /// <summary>
    /// Configures the chord progression patterns used for matching.
    /// Call this once during project setup with progressions loaded from the catalog.
    /// </summary>
    public static void SetCatalogProgressions(IReadOnlyList<int[]> progressions)
    {
        // Replaces the catalog for every later caller of this static class; the list is stored as
        // given, not copied.
        _progressions = progressions;
    }

    /// <summary>
    /// Extracts a chord timeline from any pattern type.
    /// For guitar patterns, reads named chords directly.
    /// For melodic patterns, detects chords from simultaneous notes.
    /// </summary>
    public static List<DetectedChord>? Detect(ITrackPattern? pattern, MusicalKey key)
    {
        if (pattern is null)
            return null;

        if (pattern is GuitarSectionPattern guitar)
            return DetectFromGuitar(guitar);

        if (pattern is Pattern melodic)
            return DetectFromMelodic(melodic, key);

        return null;
    }

    /// <summary>
    /// Convenience: extracts just the chord sequence, in timeline order.
    /// </summary>
    public static List<Chord>? DetectChordSequence(ITrackPattern? pattern, MusicalKey key)
    {
        var detected = Detect(pattern, key);
        return detected?.Select(d => d.Chord).ToList();
    }

    // ------------------------------------------------------------------ //
    //  Chord progression pattern matching
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Matches the trailing chords against common progressions and returns
    /// the chord that would follow in the matched progression.
    /// </summary>
    public static Chord? DetectCommonProgression(
        List<Chord> chords, MusicalKey key,
        IReadOnlyList<int[]>? progressions = null)
    {
        if (chords.Count < 2)
            return null;

        // An explicit argument overrides the configured catalog for this call only.
        progressions ??= _progressions;

        var tail = Math.Min(chords.Count, 3);
        var degrees = new int[tail];
        for (var i = 0; i < tail; i++)
        {
            var degree = RecommenderHelpers.FindDegree(key, chords[chords.Count - tail + i].Root);
            // Any trailing chord whose root has no degree in the key aborts the whole match rather
            // than shrinking the window.
            if (degree < 1) return null;
            degrees[i] = degree;
        }

        // Tries the longest trailing window first (up to 3 chords) and shrinks to 2, so a longer
        // match always beats a shorter one.
        for (var windowSize = tail; windowSize >= 2; windowSize--)
        {
            var startIdx = tail - windowSize;
            // The first matching pattern in list order wins, so catalog order sets priority among
            // equal-length matches.
            foreach (var pattern in progressions)
            {
                // Patterns shorter than two degrees cannot supply both a match and a following
                // chord.
                if (pattern.Length < 2) continue;
                for (var offset = 0; offset < pattern.Length; offset++)
                {
                    var match = true;
                    for (var i = 0; i < windowSize; i++)
                    {
                        // The modulo wraps the pattern cyclically, so for [1, 5, 6, 4] the
                        // trailing degrees 6, 4 match at offset 2 and 4, 1 match at offset 3.
                        if (pattern[(offset + i) % pattern.Length] != degrees[startIdx + i])
                        {
                            match = false;
                            break;
                        }
                    }

                    if (match)
                    {
                        // The predicted degree also wraps; matching 6, 4 in [1, 5, 6, 4] yields
                        // degree 1.
                        var nextDegree = pattern[(offset + windowSize) % pattern.Length];
                        return Chord.FromScaleDegree(key.Scale, nextDegree);
                    }
                }
            }
        }

        return null;
    }

    // ------------------------------------------------------------------ //
    //  Guitar extraction
    // ------------------------------------------------------------------ //

    private static List<DetectedChord>? DetectFromGuitar(GuitarSectionPattern guitar)
    {
        // A guitar pattern with no chord events reports null, matching the melodic case.
        if (guitar.Chords.Events.Count == 0)
            return null;

        return guitar.Chords.EventsOrdered()
            .Select(e => new DetectedChord(e.StartTick, e.Chord))
            .ToList();
    }

    // ------------------------------------------------------------------ //
    //  Melodic extraction (simultaneous notes → chords)
    // ------------------------------------------------------------------ //

    private static List<DetectedChord>? DetectFromMelodic(Pattern pattern, MusicalKey key)
    {
        var events = pattern.EventsOrdered().ToList();
        // Fewer than three notes overall can never fill a chord window.
        if (events.Count < MinChordSize)
            return null;

        var detected = new List<DetectedChord>();

        for (var i = 0; i < events.Count;)
        {
            var windowStart = events[i].StartTick;
            // A set of pitch classes, so octave doublings count once toward the three-note
            // minimum.
            var window = new HashSet<PitchClass>();

            var j = i;
            // The window is anchored at the first note's tick, so notes at 0, 50 and 100 group
            // only the first two when the limit is 60.
            while (j < events.Count && events[j].StartTick - windowStart <= SimultaneityWindow)
            {
                window.Add(events[j].Note.Pitch);
                j++;
            }

            if (window.Count >= MinChordSize)
            {
                var chord = ChordIdentifier.Identify(window, key);
                if (chord is not null)
                    detected.Add(new DetectedChord(windowStart, chord));
            }

            // Resumes after the last grouped note, so no note joins two windows; the i + 1 branch
            // keeps the loop advancing if nothing was grouped.
            i = j > i ? j : i + 1;
        }

        // Null rather than an empty list signals that no chord was found.
        return detected.Count > 0 ? detected : null;
    }
}
