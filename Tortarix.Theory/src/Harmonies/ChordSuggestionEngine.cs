using System.Collections.Immutable;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;

namespace Tortarix.Theory.Harmonies;

/// <summary>
/// Degrees in every table are 1-based scale degrees; 0 is reserved to mean "root not in the key",
/// so no table has a key 0.
/// </summary>
public static class ChordSuggestionEngine
{
    /// <summary>
    /// These four dictionaries are shared static state; MajorTable and MinorTable hand out shallow
    /// copies, so the int[] rows are still these same arrays and must not be mutated through a
    /// table.
    /// </summary>
    private static readonly Dictionary<int, int[]> MajorGoodTransitions = new()
    {
        [1] = [4, 5, 6, 2],  // I  → IV, V, vi, ii
        [2] = [5, 7],        // ii → V, vii°
        [3] = [6, 4],        // iii → vi, IV
        [4] = [5, 1, 2],     // IV → V, I, ii
        [5] = [1, 6],        // V  → I, vi
        [6] = [4, 2, 5],     // vi → IV, ii, V
        [7] = [1, 3],        // vii° → I, iii
    };

    private static readonly Dictionary<int, int[]> MajorNeutralTransitions = new()
    {
        [1] = [3, 7],        // I  → iii, vii°
        [2] = [1, 4],        // ii → I, IV
        [3] = [2],           // iii → ii
        [4] = [6, 7],        // IV → vi, vii°
        [5] = [4, 2],        // V  → IV, ii
        [6] = [1, 3],        // vi → I, iii
        [7] = [6],           // vii° → vi
    };

    private static readonly Dictionary<int, int[]> MinorGoodTransitions = new()
    {
        [1] = [4, 5, 6, 3],  // i  → iv, v, VI, III
        [2] = [5, 7],        // ii° → v, VII
        [3] = [6, 4],        // III → VI, iv
        [4] = [5, 1, 7],     // iv → v, i, VII
        [5] = [1, 6],        // V  → i, VI
        [6] = [4, 2, 5],     // VI → iv, ii°, v
        [7] = [1, 3],        // VII → i, III
    };

    private static readonly Dictionary<int, int[]> MinorNeutralTransitions = new()
    {
        [1] = [2, 7],        // i  → ii°, VII
        [2] = [1, 4],        // ii° → i, iv
        [3] = [2],           // III → ii°
        [4] = [6, 2],        // iv → VI, ii°
        [5] = [4, 2],        // V  → iv, ii°
        [6] = [1, 3],        // VI → i, III
        [7] = [6],           // VII → VI
    };

    /// <summary>Standard major-scale chord transition table.</summary>
    public static ChordTransitionTable MajorTable =>
        new(
            new Dictionary<int, int[]>(MajorGoodTransitions),
            new Dictionary<int, int[]>(MajorNeutralTransitions));

    /// <summary>Standard minor-scale chord transition table.</summary>
    public static ChordTransitionTable MinorTable =>
        new(
            new Dictionary<int, int[]>(MinorGoodTransitions),
            new Dictionary<int, int[]>(MinorNeutralTransitions));

    /// <summary>Returns the set of root notes that are chromatically borrowed from the parallel key.</summary>
    public static HashSet<PitchClass> BorrowedRoots(MusicalKey key)
    {
        // The parallel scale shares the root but flips tonality, e.g. for C major it is C natural
        // minor, whose Eb, Ab and Bb are not in C major.
        var parallelScale = key.Scale.IsMinor
            ? Scale.Major(key.Scale.Root)
            : Scale.NaturalMinor(key.Scale.Root);

        var result = new HashSet<PitchClass>();
        for (int deg = 1; deg <= parallelScale.DegreeCount; deg++)
        {
            var pc = parallelScale.GetDegree(deg);
            // Only pitch classes absent from the current key count as borrowed; shared notes are
            // already diatonic.
            if (!key.Scale.Contains(pc))
                result.Add(pc);
        }
        return result;
    }

    /// <summary>Circle-of-fifths distance between two pitch classes (0–6). Used as the fallback when rating roots.</summary>
    public static int CircleOfFifthsDistance(PitchClass a, PitchClass b)
    {
        // PitchClass is cast to its semitone value, which is assumed to be 0–11; any other value
        // gives IndexOf -1 and a meaningless distance.
        int posA = Array.IndexOf(FifthsOrderSemitones, (int)a);
        int posB = Array.IndexOf(FifthsOrderSemitones, (int)b);
        int dist = Math.Abs(posA - posB);
        // Folding by 12 makes the circle wrap, so the result is 0–6, e.g. C (0) to F (11) is 11 →
        // 1.
        return Math.Min(dist, 12 - dist);
    }

    // Circle-of-fifths order as semitone values: C G D A E B F# Db Ab Eb Bb F
    private static readonly int[] FifthsOrderSemitones = [0, 7, 2, 9, 4, 11, 6, 1, 8, 3, 10, 5];

    /// <summary>
    /// Rates all 12 pitch classes as chord root suggestions following diatonic transition rules.
    /// Unrelated notes fall back to circle-of-fifths distance.
    /// </summary>
    public static Dictionary<PitchClass, SuggestionRating> Rate(
        MusicalKey key,
        Chord lastChord)
    {
        var result = new Dictionary<PitchClass, SuggestionRating>(12);

        // A chromatic last chord gives degree 0, which skips both table lookups, so ratings then
        // come only from borrowing and fifths distance.
        int lastDegree = FindDegree(key, lastChord.Root);

        // Use the transition tables matching the key's tonality
        var goodTable = key.Scale.IsMinor ? MinorGoodTransitions : MajorGoodTransitions;
        // A minor key picks the minor tables regardless of which minor scale it uses, since only
        // IsMinor is checked.
        var neutralTable = key.Scale.IsMinor ? MinorNeutralTransitions : MajorNeutralTransitions;

        var goodRoots = new HashSet<PitchClass>();
        var neutralRoots = new HashSet<PitchClass>();

        if (lastDegree > 0 && goodTable.TryGetValue(lastDegree, out var goodDegrees))
            foreach (int deg in goodDegrees)
                goodRoots.Add(key.Scale.GetDegree(deg));

        if (lastDegree > 0 && neutralTable.TryGetValue(lastDegree, out var neutralDegrees))
            foreach (int deg in neutralDegrees)
                neutralRoots.Add(key.Scale.GetDegree(deg));

        // Notes diatonic in the parallel tonality that aren't in the current key
        // are chromatically borrowed — treat them as neutral suggestions
        var borrowed = BorrowedRoots(key);

        // Good beats Neutral beats the fifths fallback, so a root listed in both tables is rated
        // Good.
        for (int semi = 0; semi < 12; semi++)
        {
            var pc = (PitchClass)semi;
            if (goodRoots.Contains(pc))
                result[pc] = SuggestionRating.Good;
            else if (neutralRoots.Contains(pc) || borrowed.Contains(pc))
                result[pc] = SuggestionRating.Neutral;
            else
            {
                int dist = CircleOfFifthsDistance(lastChord.Root, pc);
                // A distance of 0 or 1 on the circle (same root or an adjacent fifth) still counts
                // as Neutral even with no table entry.
                result[pc] = dist <= 1 ? SuggestionRating.Neutral : SuggestionRating.Poor;
            }
        }

        return result;
    }

    /// <summary>
    /// Variant that uses a caller-supplied <see cref="ChordTransitionTable"/> instead of the built-in tables.
    /// Unrelated roots fall back to circle-of-fifths distance.
    /// </summary>
    public static Dictionary<PitchClass, SuggestionRating> Rate(
        MusicalKey key,
        Chord lastChord,
        ChordTransitionTable table)
    {
        var result = new Dictionary<PitchClass, SuggestionRating>(12);
        // Unlike the built-in variant, no borrowed roots are added here; only the supplied table
        // and the fifths fallback decide.
        int lastDegree = FindDegree(key, lastChord.Root);

        var goodRoots = new HashSet<PitchClass>();
        var neutralRoots = new HashSet<PitchClass>();

        // Degrees in a custom table are passed straight to GetDegree, so they must lie within
        // 1..DegreeCount of the key's scale.
        if (lastDegree > 0 && table.GoodTransitions.TryGetValue(lastDegree, out var goodDegrees))
            foreach (int deg in goodDegrees)
                goodRoots.Add(key.Scale.GetDegree(deg));

        if (lastDegree > 0 && table.NeutralTransitions.TryGetValue(lastDegree, out var neutralDegrees))
            foreach (int deg in neutralDegrees)
                neutralRoots.Add(key.Scale.GetDegree(deg));

        for (int semi = 0; semi < 12; semi++)
        {
            var pc = (PitchClass)semi;
            if (goodRoots.Contains(pc))
                result[pc] = SuggestionRating.Good;
            else if (neutralRoots.Contains(pc))
                result[pc] = SuggestionRating.Neutral;
            else
            {
                int dist = CircleOfFifthsDistance(lastChord.Root, pc);
                result[pc] = dist <= 1 ? SuggestionRating.Neutral : SuggestionRating.Poor;
            }
        }

        return result;
    }

    /// <summary>
    /// Rates the key's diatonic chords by overlap with a recent melody window.
    /// </summary>
    public static Dictionary<PitchClass, SuggestionRating> RateFromMelody(
        MusicalKey key,
        IReadOnlyCollection<PitchClass> melodyPitches)
    {
        // Only the roots of diatonic triads are rated; the other pitch classes are absent from the
        // result, not Unrelated.
        var result = new Dictionary<PitchClass, SuggestionRating>();
        var diatonicChords = key.DiatonicTriads;

        foreach (var chord in diatonicChords)
        {
            var chordTones = chord.PitchClasses();
            // An empty melody divides 0 by 0 and gives NaN, which fails both comparisons so every
            // chord is Unrelated. The count is per melody note, so repeated pitches weigh more:
            // melody C C D on C major gives 2/3 → Good.
            double overlap = (double)CountOverlap(melodyPitches, chordTones) / melodyPitches.Count;

            if (overlap >= 0.5)
                result[chord.Root] = SuggestionRating.Good;
            else if (overlap > 0)
                result[chord.Root] = SuggestionRating.Neutral;
            else
                result[chord.Root] = SuggestionRating.Poor;
        }

        return result;
    }

    private static int CountOverlap(
        IReadOnlyCollection<PitchClass> melodyPitches,
        System.Collections.Immutable.ImmutableArray<PitchClass> chordTones)
    {
        int count = 0;
        foreach (var pitch in melodyPitches)
            if (chordTones.Contains(pitch)) count++;
        return count;
    }

    /// <summary>
    /// Returns the first 1-based degree whose pitch matches, or 0 when the root is not in the
    /// scale.
    /// </summary>
    private static int FindDegree(MusicalKey key, PitchClass root)
    {
        for (int deg = 1; deg <= key.Scale.DegreeCount; deg++)
            if (key.Scale.GetDegree(deg) == root) return deg;
        return 0;
    }
}
