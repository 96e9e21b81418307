using System.Collections.Immutable;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.Theory.Scales;

/// <summary>A key: the scale a piece is in. Two keys are equal when their scales are.</summary>
public sealed class MusicalKey : IEquatable<MusicalKey>
{
    public MusicalKey(Scale scale) => Scale = scale;

    public Scale Scale { get; }

    public static MusicalKey CMajor { get; } = new(Scale.Major(PitchClass.C));

    public static MusicalKey AMinor { get; } = new(Scale.NaturalMinor(PitchClass.A));

    public ImmutableArray<Chord> DiatonicTriads => DiatonicChords(ChordComplexity.Triads);

    public ImmutableArray<Chord> DiatonicSevenths => DiatonicChords(ChordComplexity.Sevenths);

    /// <summary>One chord per scale degree, index 0 being degree 1.</summary>
    public ImmutableArray<Chord> DiatonicChords(ChordComplexity complexity)
    {
        var builder = ImmutableArray.CreateBuilder<Chord>(Scale.DegreeCount);
        for (int degree = 1; degree <= Scale.DegreeCount; degree++)
            builder.Add(Chord.FromScaleDegree(Scale, degree, complexity == ChordComplexity.Sevenths, complexity == ChordComplexity.Ninths));
        return builder.MoveToImmutable();
    }

    /// <summary>The triad on a 1-based degree.</summary>
    public Chord Triad(int degree) => Chord.FromScaleDegree(Scale, degree);

    /// <summary>
    /// The chords of the parallel key whose roots lie outside this key (the roots of
    /// <see cref="ChordSuggestionEngine.BorrowedRoots"/>), with their degree and the accidental
    /// that sets the root apart from this key's degree: "♭" when it lies a semitone lower (C major
    /// borrows ♭III, ♭VI, ♭VII), "♯" when higher (A minor borrows ♯III, ♯VI, ♯VII).
    /// </summary>
    public ImmutableArray<(Chord Chord, int Degree, string Accidental)> BorrowedChords(ChordComplexity complexity)
    {
        var parallel = Scale.IsMinor ? Scale.Major(Scale.Root) : Scale.NaturalMinor(Scale.Root);
        var roots = ChordSuggestionEngine.BorrowedRoots(this);
        var builder = ImmutableArray.CreateBuilder<(Chord Chord, int Degree, string Accidental)>();
        for (int degree = 1; degree <= parallel.DegreeCount; degree++)
        {
            var root = parallel.GetDegree(degree);
            if (!roots.Contains(root)) continue;
            var chord = Chord.FromScaleDegree(parallel, degree, complexity == ChordComplexity.Sevenths, complexity == ChordComplexity.Ninths);
            int shift = ((int)root - (int)Scale.GetDegree(degree) + 12) % 12;
            builder.Add((chord, degree, shift > 6 ? "♭" : "♯"));
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Spells a pitch class for this key: flat names in keys whose major (or relative major) is
    /// on the flat side of the circle of fifths (F, Bb, Eb, Ab, Db), sharp names otherwise.
    /// </summary>
    public string Spell(PitchClass pitch)
    {
        var major = Scale.IsMinor ? (PitchClass)(((int)Scale.Root + 3) % 12) : Scale.Root;
        bool flats = major is PitchClass.F or PitchClass.As or PitchClass.Ds or PitchClass.Gs or PitchClass.Cs;
        if (flats && Note.FlatNames.TryGetValue(pitch, out var flat)) return flat;
        return new Note(pitch, 0).ToString()[..^1];
    }

    /// <summary>Reads the form <see cref="ToString"/> writes ("C Major", "Eb Minor", "F# Lydian"); null when unreadable.</summary>
    public static MusicalKey? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !Scale.ByName.TryGetValue(parts[1].Trim(), out var factory)) return null;
        for (int semitone = 0; semitone < 12; semitone++)
        {
            var pitch = (PitchClass)semitone;
            if (string.Equals(parts[0], KeySignature.DefaultName(pitch), StringComparison.OrdinalIgnoreCase)
                || string.Equals(parts[0], new Note(pitch, 0).ToString()[..^1], StringComparison.OrdinalIgnoreCase)
                || (Note.FlatNames.TryGetValue(pitch, out var flat) && string.Equals(parts[0], flat, StringComparison.OrdinalIgnoreCase)))
                return new MusicalKey(factory(pitch));
        }
        return null;
    }

    public bool Equals(MusicalKey? other) => other is not null && Scale.Equals(other.Scale);

    public override bool Equals(object? obj) => Equals(obj as MusicalKey);

    public override int GetHashCode() => Scale.GetHashCode();

    public static bool operator ==(MusicalKey? left, MusicalKey? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(MusicalKey? left, MusicalKey? right) => !(left == right);

    /// <summary>The root and mode, e.g. "C Major", "F Lydian".</summary>
    public override string ToString() => Scale.ToString();
}
