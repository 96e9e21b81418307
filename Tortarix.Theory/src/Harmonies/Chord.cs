/*
 * Represents a chord as a root pitch class, a quality and semitone offsets from that root. Chords
 * come either from fixed interval tables, through the named factories and OfQuality, or from
 * FromScaleDegree, which stacks thirds on a scale degree and lets ClassifyQuality name the result
 * by matching the same tables. The offsets then drive PitchClasses, which folds them into one
 * octave, and Voicing, which keeps them as rising MIDI steps. Equality and hashing rest on root
 * and quality alone, and display text joins a spelled root with QualitySuffix.
 */
using System.Collections.Immutable;
using System.Linq;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;

namespace Tortarix.Theory.Harmonies;

/// <summary>An harmonic qualitiy as defined by its intervals between their constituent pitch-classes.</summary>
public sealed class Chord: IEquatable<Chord> {
    /// <summary>
    /// Stores the intervals as given, with no check that they start at 0, rise, or match the
    /// quality.
    /// </summary>
    public Chord (PitchClass root, ChordQuality quality, ImmutableArray<int> intervals) {
        Root = root;
        Quality = quality;
        Intervals = intervals;

    }

    /// <summary>Convenient accessor for intervals of their constituent pitch-classes.</summary>
    public ImmutableArray<int> Intervals { get; }

    /// <summary>The harmonic quality of the chord.</summary>
    public ChordQuality Quality { get; }

    /// <summary>The root note upon which the chord is built.</summary>
    public PitchClass Root { get; }

    /// <summary>
    /// Intervals take no part here, so two chords with the same root and quality are equal even if
    /// their interval arrays differ; GetHashCode uses the same two fields, keeping the pair
    /// consistent.
    /// </summary>
    public bool Equals (Chord? other) {
        if (other is null) {
            return false;
        }

        if (ReferenceEquals(this, other)) {
            return true;
        }

        return Root == other.Root
            && Quality == other.Quality;
    }

    public static Chord Augmented (PitchClass root) => new(root, ChordQuality.Augmented, AugmentedIntervals);

    public static Chord Diminished (PitchClass root) => new(root, ChordQuality.Diminished, DiminishedIntervals);

    public static Chord Diminished7th (PitchClass root) => new(root, ChordQuality.Diminished7, Dim7Intervals);

    public static Chord Dominant7th (PitchClass root) => new(root, ChordQuality.Dominant7, Dominant7Intervals);

    public static Chord Dominant9th (PitchClass root) => new(root, ChordQuality.Dominant9, Dominant9Intervals);

    public override bool Equals (object? obj) => Equals(obj as Chord);

    /// <summary>
    /// The chord built on a scale degree (1-based), stacking thirds within the scale. The result is
    /// named by its own intervals, so a borrowed or accidental tone simply shows up in the quality.
    /// </summary>
    public static Chord FromScaleDegree (Scale scale, int degree, bool seventh = false, bool ninth = false) {
        // The ninth flag outranks seventh, so passing both yields five tones, and passing neither
        // yields a triad.
        int size = ninth ? 5 : seventh ? 4 : 3;
        int[] intervals = new int[size];

        const int fromRootToInterval = 0;
        intervals[0] = fromRootToInterval;

        // Each further tone is taken two degrees up from the previous one (degree + 2, + 4, + 6, +
        // 8), which stacks thirds within the scale.
        PitchClass root = scale.GetDegree(degree);
        for (int i = 1; i < size; i += 1) {
            int target = degree + i * 2;
            // Adding 12 before the modulo keeps the result non-negative, because C# % keeps the
            // sign of the dividend: for a root of 9 and a target of 0 it gives (0 - 9 + 12) % 12 =
            // 3.
            int step = ((int) scale.GetDegree(target) - (int) root + 12) % 12;
            // Lifts the step by octaves until it is strictly above the previous one, so the
            // offsets always rise; if the degrees give C, E, G, B and D, the ninth's step 2 is not
            // above 11 and becomes 14.
            while (step <= intervals[i - 1])
                step += 12;

            intervals[i] = step;
        }

        ImmutableArray<int> immutableIntervals = [.. intervals];
        // The quality comes from the computed intervals rather than from the degree, so a scale
        // whose tones do not fit any table entry falls back to whatever ClassifyQuality returns.
        ChordQuality quality = ClassifyQuality(immutableIntervals);

        return new Chord(root, quality, immutableIntervals);
    }

    public override int GetHashCode () => HashCode.Combine(Root, Quality);

    public static Chord HalfDiminished7th (PitchClass root) => new(root, ChordQuality.HalfDiminished7, HalfDim7Intervals);

    public static Chord Major (PitchClass root) => new(root, ChordQuality.Major, MajorIntervals);

    public static Chord Major7th (PitchClass root) => new(root, ChordQuality.Major7, Major7Intervals);

    public static Chord Major9th (PitchClass root) => new(root, ChordQuality.Major9, Major9Intervals);

    public static Chord Minor (PitchClass root) => new(root, ChordQuality.Minor, MinorIntervals);

    public static Chord Minor7th (PitchClass root) => new(root, ChordQuality.Minor7, Minor7Intervals);

    public static Chord Minor9th (PitchClass root) => new(root, ChordQuality.Minor9, Minor9Intervals);

    /// <summary>
    /// MinorFlat9 and HalfDiminishedFlat9 have no named factory and are built directly; any
    /// unlisted value yields a major triad.
    /// </summary>
    public static Chord OfQuality (PitchClass root, ChordQuality quality) => quality switch {
        ChordQuality.Major => Major(root),
        ChordQuality.Minor => Minor(root),
        ChordQuality.Diminished => Diminished(root),
        ChordQuality.Augmented => Augmented(root),
        ChordQuality.Major7 => Major7th(root),
        ChordQuality.Minor7 => Minor7th(root),
        ChordQuality.Dominant7 => Dominant7th(root),
        ChordQuality.Diminished7 => Diminished7th(root),
        ChordQuality.HalfDiminished7 => HalfDiminished7th(root),
        ChordQuality.Sus2 => Sus2(root),
        ChordQuality.Sus4 => Sus4(root),
        ChordQuality.Major9 => Major9th(root),
        ChordQuality.Minor9 => Minor9th(root),
        ChordQuality.Dominant9 => Dominant9th(root),
        ChordQuality.MinorFlat9 => new Chord(root, ChordQuality.MinorFlat9, MinorFlat9Intervals),
        ChordQuality.HalfDiminishedFlat9 => new Chord(root, ChordQuality.HalfDiminishedFlat9, HalfDimFlat9Intervals),
        _ => Major(root),
    };

    /// <summary>
    /// A null left side is equal only to a null right side; otherwise the typed Equals decides.
    /// </summary>
    public static bool operator == (Chord? left, Chord? right) => left?.Equals(right) ?? right is null;

    public static bool operator != (Chord? left, Chord? right) => !(left == right);

    public ImmutableArray<PitchClass> PitchClasses () {
        ImmutableArray<PitchClass>.Builder builder = ImmutableArray.CreateBuilder<PitchClass>(Intervals.Length);

        foreach (int semitones in Intervals) {
            // Wraps offsets past the octave back into 0–11, so a ninth of 14 on root 9 gives (9 +
            // 14) % 12 = 11.
            builder.Add((PitchClass) (((int) Root + semitones) % 12));
        }

        return builder.MoveToImmutable();
    }

    public static Chord Sus2 (PitchClass root) => new(root, ChordQuality.Sus2, Sus2Intervals);

    public static Chord Sus4 (PitchClass root) => new(root, ChordQuality.Sus4, Sus4Intervals);

    public string ToDisplayString (MusicalKey? key = null) {
        // A key, when given, chooses the spelling of the root; without one the key signature's
        // default name is used.
        string rootName = key?.Spell(Root) ?? KeySignature.DefaultName(Root);
        return rootName + QualitySuffix(Quality);
    }

    /// <summary>
    /// The textual suffix naming a quality, as used by <see cref="ToDisplayString"/>.
    /// </summary>
    public static string QualitySuffix (ChordQuality quality) => quality switch {
        ChordQuality.Major => "",
        ChordQuality.Minor => "m",
        ChordQuality.Diminished => "dim",
        ChordQuality.Augmented => "aug",
        ChordQuality.Major7 => "maj7",
        ChordQuality.Minor7 => "m7",
        ChordQuality.Dominant7 => "7",
        ChordQuality.Diminished7 => "dim7",
        ChordQuality.HalfDiminished7 => "m7b5",
        ChordQuality.Sus2 => "sus2",
        ChordQuality.Sus4 => "sus4",
        ChordQuality.Major9 => "maj9",
        ChordQuality.Minor9 => "m9",
        ChordQuality.Dominant9 => "9",
        ChordQuality.MinorFlat9 => "m♭9",
        ChordQuality.HalfDiminishedFlat9 => "m7b5♭9",
        _ => throw new ArgumentOutOfRangeException(nameof(quality), quality, "Every chord quality needs a name — a nameless one would print as a major triad."),
    };

    public override string ToString () => $"{Root} {Quality}";

    /// <summary>The chord sounded as MIDI notes, stacked upward from the given middle-C-based octave.</summary>
    public ImmutableArray<Note> Voicing (int octave) {
        // Octave 4 and a root of 0 give (4 + 1) * 12 + 0 = 60, middle C in MIDI numbering.
        int baseMidi = (octave + 1) * 12 + (int) Root;
        ImmutableArray<Note>.Builder builder = ImmutableArray.CreateBuilder<Note>(Intervals.Length);

        // Offsets are not folded here, so a ninth of 14 lands above the octave, at 74 when the
        // base is 60.
        foreach (int semitones in Intervals) {
            builder.Add(Note.FromMidi(baseMidi + semitones));
        }

        return builder.MoveToImmutable();
    }

    /// <summary>
    /// The tables are ascending semitone offsets from the root; ClassifyQuality reuses the four
    /// triad tables both to match whole triads and to match the lower three tones of larger chords.
    /// </summary>
    private static readonly ImmutableArray<int> MajorIntervals = [0, 4, 7];

    private static readonly ImmutableArray<int> MinorIntervals = [0, 3, 7];

    private static readonly ImmutableArray<int> DiminishedIntervals = [0, 3, 6];

    private static readonly ImmutableArray<int> AugmentedIntervals = [0, 4, 8];

    private static readonly ImmutableArray<int> Major7Intervals = [0, 4, 7, 11];

    private static readonly ImmutableArray<int> Minor7Intervals = [0, 3, 7, 10];

    private static readonly ImmutableArray<int> Dominant7Intervals = [0, 4, 7, 10];

    private static readonly ImmutableArray<int> Dim7Intervals = [0, 3, 6, 9];

    private static readonly ImmutableArray<int> HalfDim7Intervals = [0, 3, 6, 10];

    private static readonly ImmutableArray<int> Sus2Intervals = [0, 2, 7];

    private static readonly ImmutableArray<int> Sus4Intervals = [0, 5, 7];

    /// <summary>
    /// Ninths are written as 14 or 13 so they sit above the seventh, keeping every table strictly
    /// rising.
    /// </summary>
    private static readonly ImmutableArray<int> Major9Intervals = [0, 4, 7, 11, 14];

    private static readonly ImmutableArray<int> Minor9Intervals = [0, 3, 7, 10, 14];

    private static readonly ImmutableArray<int> Dominant9Intervals = [0, 4, 7, 10, 14];

    private static readonly ImmutableArray<int> MinorFlat9Intervals = [0, 3, 7, 10, 13];

    private static readonly ImmutableArray<int> HalfDimFlat9Intervals = [0, 3, 6, 10, 13];

    private static ChordQuality ClassifyQuality (ImmutableArray<int> intervals) {
        // Folding each offset into 0–11 lets 14 compare as 2 and 13 as 1 in the checks below.
        ImmutableArray<int> normalized = [.. intervals.Select(i => i % 12)];

        // A whole-sequence match can succeed only for three tones, so four- and five-tone chords
        // fall through to the checks that follow.
        if (normalized.SequenceEqual(MajorIntervals))
            return ChordQuality.Major;
        if (normalized.SequenceEqual(MinorIntervals))
            return ChordQuality.Minor;
        if (normalized.SequenceEqual(DiminishedIntervals))
            return ChordQuality.Diminished;
        if (normalized.SequenceEqual(AugmentedIntervals))
            return ChordQuality.Augmented;

        // Any three-tone set that matched none of the four triads is labelled Major, including a
        // suspended pattern such as [0, 2, 7].
        if (intervals.Length < 4)
            return ChordQuality.Major;

        // The first three folded offsets form the base triad and the fourth is the seventh; the
        // length check above guarantees that index 3 exists.
        ImmutableArray<int> triad = [.. normalized.Take(3)];
        int seventh = normalized[3];

        // Ninth patterns are tried before the plain sevenths, so [0, 4, 7, 10, 14] is named
        // Dominant9 rather than Dominant7; a five-tone chord whose ninth fits none of these still
        // gets a seventh name.
        if (intervals.Length >= 5) {
            int ninth = intervals[4] % 12;

            if (triad.SequenceEqual(MajorIntervals) && seventh == 11 && ninth == 2)
                return ChordQuality.Major9;
            if (triad.SequenceEqual(MajorIntervals) && seventh == 10 && ninth == 2)
                return ChordQuality.Dominant9;
            if (triad.SequenceEqual(MinorIntervals) && seventh == 10 && ninth == 2)
                return ChordQuality.Minor9;
            if (triad.SequenceEqual(MinorIntervals) && seventh == 10 && ninth == 1)
                return ChordQuality.MinorFlat9;
            if (triad.SequenceEqual(DiminishedIntervals) && seventh == 10 && ninth == 1)
                return ChordQuality.HalfDiminishedFlat9;
        }

        if (triad.SequenceEqual(MajorIntervals) && seventh == 11)
            return ChordQuality.Major7;
        if (triad.SequenceEqual(MajorIntervals) && seventh == 10)
            return ChordQuality.Dominant7;
        if (triad.SequenceEqual(MinorIntervals) && seventh == 10)
            return ChordQuality.Minor7;
        if (triad.SequenceEqual(DiminishedIntervals) && seventh == 9)
            return ChordQuality.Diminished7;
        if (triad.SequenceEqual(DiminishedIntervals) && seventh == 10)
            return ChordQuality.HalfDiminished7;

        // A four- or five-tone chord whose triad and seventh fit no pattern is labelled Major.
        return ChordQuality.Major;
    }
}
