using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.UI.Harmony.Chords;

/// <summary>Chord and key labels for the harmony views: spelled names and Roman numerals.</summary>
internal static class ChordFormatting
{
    /// <summary>The spelled name, e.g. "Bbmaj7"; roots are spelled for the key when one is given.</summary>
    public static string FormatChordName(Chord chord, MusicalKey? key = null) => chord.ToDisplayString(key);

    /// <summary>
    /// The numeral of the chord's root in the key ("V", "ii", "vii°"), "♭VII"-style for a root
    /// borrowed from the parallel key, null when the root belongs to neither.
    /// </summary>
    public static string? GetRomanNumeral(Chord chord, MusicalKey key)
    {
        for (int degree = 1; degree <= key.Scale.DegreeCount; degree++)
        {
            if (key.Scale.GetDegree(degree) == chord.Root)
                return FormatRomanNumeral(degree, chord.Quality);
        }

        foreach (var (borrowed, degree, accidental) in key.BorrowedChords(ChordComplexity.Triads))
        {
            if (borrowed.Root == chord.Root)
                return FormatRomanNumeral(degree, chord.Quality, accidental);
        }

        return null;
    }

    /// <summary>
    /// Upper case for major-type chords, lower case for minor ones, lower case with "°" for
    /// diminished ones, after an optional accidental ("♭", "♯"). The numerals and cases are those
    /// of the recommendation engine's chord labels.
    /// </summary>
    public static string FormatRomanNumeral(int degree, ChordQuality quality, string? accidental = null)
    {
        var numeral = degree switch
        {
            1 => "I", 2 => "II", 3 => "III", 4 => "IV",
            5 => "V", 6 => "VI", 7 => "VII",
            _ => degree.ToString()
        };

        numeral = quality switch
        {
            ChordQuality.Minor or ChordQuality.Minor7
            or ChordQuality.Minor9 or ChordQuality.MinorFlat9
                => numeral.ToLowerInvariant(),
            ChordQuality.Diminished or ChordQuality.HalfDiminished7
            or ChordQuality.Diminished7 or ChordQuality.HalfDiminishedFlat9
                => numeral.ToLowerInvariant() + "°",
            _ => numeral
        };

        return (accidental ?? "") + numeral;
    }

    /// <summary>The key as a chord-style name: "C", "Cm", "F#m".</summary>
    public static string FormatKeyShort(MusicalKey key) =>
        key.Spell(key.Scale.Root) + (key.Scale.IsMinor ? "m" : "");
}
