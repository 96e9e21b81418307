using System.Collections.Immutable;
using Tortarix.Theory.Core;

namespace Tortarix.Theory.Scales;

/// <summary>
/// A scale: a root and the semitone steps from each degree to the next, the last one closing the
/// octave (major is 2, 2, 1, 2, 2, 2, 1). Equality compares root and steps; the name is a label.
/// </summary>
public sealed class Scale : IEquatable<Scale>
{
    public Scale(PitchClass root, ImmutableArray<int> stepPattern, string name)
    {
        Root = root;
        StepPattern = stepPattern;
        Name = name;
    }

    public PitchClass Root { get; }

    public ImmutableArray<int> StepPattern { get; }

    /// <summary>The mode's name as it follows the root in a key name, e.g. "Major", "Lydian".</summary>
    public string Name { get; }

    public int DegreeCount => StepPattern.Length;

    /// <summary>A scale with a minor third above its root and no major third counts as minor; modes report Major or Minor.</summary>
    public ScaleQuality Quality => Contains(Transpose(Root, 3)) && !Contains(Transpose(Root, 4))
        ? ScaleQuality.Minor
        : ScaleQuality.Major;

    public bool IsMinor => Quality == ScaleQuality.Minor;

    public static Scale Major(PitchClass root) => new(root, [2, 2, 1, 2, 2, 2, 1], "Major");

    public static Scale NaturalMinor(PitchClass root) => new(root, [2, 1, 2, 2, 1, 2, 2], "Minor");

    public static Scale Dorian(PitchClass root) => new(root, [2, 1, 2, 2, 2, 1, 2], "Dorian");

    public static Scale Phrygian(PitchClass root) => new(root, [1, 2, 2, 2, 1, 2, 2], "Phrygian");

    public static Scale Lydian(PitchClass root) => new(root, [2, 2, 2, 1, 2, 2, 1], "Lydian");

    public static Scale Mixolydian(PitchClass root) => new(root, [2, 2, 1, 2, 2, 1, 2], "Mixolydian");

    public static Scale Locrian(PitchClass root) => new(root, [1, 2, 2, 1, 2, 2, 2], "Locrian");

    public static Scale MajorPentatonic(PitchClass root) => new(root, [2, 2, 3, 2, 3], "Major Pentatonic");

    public static Scale MinorPentatonic(PitchClass root) => new(root, [3, 2, 2, 3, 2], "Minor Pentatonic");

    /// <summary>The factories by the name a key carries after its root, ignoring case (read by <see cref="MusicalKey.Parse"/> and the genre files).</summary>
    public static readonly IReadOnlyDictionary<string, Func<PitchClass, Scale>> ByName =
        new Dictionary<string, Func<PitchClass, Scale>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Major"] = Major,
            ["Minor"] = NaturalMinor,
            ["Dorian"] = Dorian,
            ["Phrygian"] = Phrygian,
            ["Lydian"] = Lydian,
            ["Mixolydian"] = Mixolydian,
            ["Locrian"] = Locrian,
            ["Major Pentatonic"] = MajorPentatonic,
            ["Minor Pentatonic"] = MinorPentatonic,
        };

    /// <summary>1-based; degrees past the end (or below 1) wrap around, so degree 9 of a heptatonic scale is degree 2.</summary>
    public PitchClass GetDegree(int degree)
    {
        int index = ((degree - 1) % DegreeCount + DegreeCount) % DegreeCount;
        int semitones = 0;
        for (int i = 0; i < index; i++)
            semitones += StepPattern[i];
        return Transpose(Root, semitones);
    }

    public bool Contains(PitchClass pitch)
    {
        for (int degree = 1; degree <= DegreeCount; degree++)
            if (GetDegree(degree) == pitch) return true;
        return false;
    }

    /// <summary>Every scale note from the low octave to the high octave, both included, in ascending order.</summary>
    public IEnumerable<Note> NotesInRange(int lowOctave, int highOctave)
    {
        for (int octave = lowOctave; octave <= highOctave; octave++)
            for (int semitone = 0; semitone < 12; semitone++)
                if (Contains((PitchClass)semitone))
                    yield return new Note((PitchClass)semitone, octave);
    }

    /// <summary>The nearest scale note; a note halfway between two scale notes snaps down.</summary>
    public Note SnapToScale(Note note)
    {
        for (int distance = 0; distance < 12; distance++)
        {
            if (Contains(note.Transpose(-distance).Pitch)) return note.Transpose(-distance);
            if (Contains(note.Transpose(distance).Pitch)) return note.Transpose(distance);
        }
        return note;
    }

    public bool Equals(Scale? other) =>
        other is not null && Root == other.Root && StepPattern.SequenceEqual(other.StepPattern);

    public override bool Equals(object? obj) => Equals(obj as Scale);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Root);
        foreach (int step in StepPattern) hash.Add(step);
        return hash.ToHashCode();
    }

    /// <summary>Root and name, e.g. "C Major", "F Lydian"; <see cref="MusicalKey.Parse"/> reads it back.</summary>
    public override string ToString() => $"{KeySignature.DefaultName(Root)} {Name}";

    private static PitchClass Transpose(PitchClass pitch, int semitones) => (PitchClass)(((int)pitch + semitones) % 12);
}
