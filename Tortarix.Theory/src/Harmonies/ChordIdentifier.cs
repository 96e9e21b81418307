using System.Collections.Immutable;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;

namespace Tortarix.Theory.Harmonies;

/// <summary>
/// Reconstructs the chord a set of melodic pitch-classes implies, by asking which pattern about
/// each member fits best, in the context of the key.
/// </summary>
public static class ChordIdentifier {

    /// <summary>
    /// The chord a set of pitch-classes suggests. Roots on the key's scale degrees are tried first,
    /// in degree order, before any other member of the set.
    /// </summary>
    public static Chord? Identify (IReadOnlyCollection<PitchClass> pitches, MusicalKey? key = null) {
        // A HashSet passed in is used as is, without copying; any other collection is copied,
        // dropping duplicates.
        HashSet<PitchClass> set = pitches as HashSet<PitchClass> ?? [.. pitches];

        if (key is not null) {
            // Only scale degrees that are themselves in the set are tried as roots, in degree
            // order, so the first degree that yields a chord wins over any other reading.
            for (int degree = 1; degree <= key.Scale.DegreeCount; degree += 1) {
                PitchClass root = key.Scale.GetDegree(degree);

                if (set.Contains(root) && TryBuildChord(root, set) is Chord chord) {
                    return chord;
                }
            }
        }

        // Without a key, or when no degree works, roots are tried in the set's enumeration order,
        // which is not specified, so the chosen root can vary for ambiguous sets.
        foreach (PitchClass root in set) {
            Chord? chord = TryBuildChord(root, set);

            if (chord is not null) {
                return chord;
            }
        }

        return null;
    }

    private static Chord? TryBuildChord (PitchClass root, HashSet<PitchClass> pitches) {
        HashSet<int> intervals = [];

        foreach (PitchClass pitch in pitches) {
            // Intervals are folded into one octave relative to the root; adding 12 keeps them
            // non-negative.
            intervals.Add(((int) pitch - (int) root + 12) % 12);
        }

        // Patterns are tried richest first so a seventh chord is not reported as its triad; extra
        // pitches never prevent a match.
        if (intervals.IsSupersetOf([0, 4, 7, 11])) return Chord.Major7th(root);
        if (intervals.IsSupersetOf([0, 4, 7, 10])) return Chord.Dominant7th(root);
        if (intervals.IsSupersetOf([0, 3, 7, 10])) return Chord.Minor7th(root);
        if (intervals.IsSupersetOf([0, 3, 6, 10])) return Chord.HalfDiminished7th(root);
        // A full diminished seventh set is always matched first by the half-diminished test when
        // it also holds 10; otherwise it reaches this test.
        if (intervals.IsSupersetOf([0, 3, 6, 9])) return Chord.Diminished7th(root);
        if (intervals.IsSupersetOf([0, 4, 7])) return Chord.Major(root);
        if (intervals.IsSupersetOf([0, 3, 7])) return Chord.Minor(root);
        if (intervals.IsSupersetOf([0, 3, 6])) return Chord.Diminished(root);
        if (intervals.IsSupersetOf([0, 4, 8])) return Chord.Augmented(root);
        if (intervals.IsSupersetOf([0, 5, 7])) return Chord.Sus4(root);
        if (intervals.IsSupersetOf([0, 2, 7])) return Chord.Sus2(root);

        return null;
    }

}
