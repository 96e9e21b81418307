using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.Theory.Guitar;

/// <summary>
/// Resolves a <see cref="Chord"/> and a <see cref="VoicingStyle"/> to a concrete
/// <see cref="GuitarVoicing"/> for standard 6-string guitar tuning (E2 A2 D3 G3 B3 E4).
/// </summary>
public sealed class VoicingResolver
{
    // Standard guitar open-chord voicings keyed by (root, quality).
    // Each int[6]: index 0 = low E string, 5 = high e string; -1 = muted.
    // MIDI notes: 40=E2, 45=A2, 50=D3, 55=G3, 59=B3, 64=E4.
    private static readonly Dictionary<(PitchClass root, ChordQuality quality), int[]> OpenVoicings = new()
    {
        // C major  [x, 3, 2, 0, 1, 0] → MIDI [-1, 48, 52, 55, 60, 64]
        [(PitchClass.C, ChordQuality.Major)] = [-1, 48, 52, 55, 60, 64],
        // D major  [x, x, 0, 2, 3, 2] → MIDI [-1, -1, 50, 57, 62, 66]
        [(PitchClass.D, ChordQuality.Major)] = [-1, -1, 50, 57, 62, 66],
        // E major  [0, 2, 2, 1, 0, 0] → MIDI [40, 47, 52, 56, 59, 64]
        [(PitchClass.E, ChordQuality.Major)] = [40, 47, 52, 56, 59, 64],
        // G major  [3, 2, 0, 0, 0, 3] → MIDI [43, 47, 50, 55, 59, 67]
        [(PitchClass.G, ChordQuality.Major)] = [43, 47, 50, 55, 59, 67],
        // A major  [x, 0, 2, 2, 2, 0] → MIDI [-1, 45, 52, 57, 61, 64]
        [(PitchClass.A, ChordQuality.Major)] = [-1, 45, 52, 57, 61, 64],
        // B major  [x, 2, 4, 4, 4, 2] → MIDI [-1, 47, 54, 59, 63, 66]
        [(PitchClass.B, ChordQuality.Major)] = [-1, 47, 54, 59, 63, 66],

        // E minor  [0, 2, 2, 0, 0, 0] → MIDI [40, 47, 52, 55, 59, 64]
        [(PitchClass.E, ChordQuality.Minor)] = [40, 47, 52, 55, 59, 64],
        // A minor  [x, 0, 2, 2, 1, 0] → MIDI [-1, 45, 52, 57, 60, 64]
        [(PitchClass.A, ChordQuality.Minor)] = [-1, 45, 52, 57, 60, 64],
        // D minor  [x, x, 0, 2, 3, 1] → MIDI [-1, -1, 50, 57, 62, 65]
        [(PitchClass.D, ChordQuality.Minor)] = [-1, -1, 50, 57, 62, 65],
        // B minor  [x, 2, 4, 4, 3, 2] → MIDI [-1, 47, 54, 59, 62, 66]
        [(PitchClass.B, ChordQuality.Minor)] = [-1, 47, 54, 59, 62, 66],
    };

    /// <summary>
    /// Resolves <paramref name="chord"/> to a <see cref="GuitarVoicing"/> in the given
    /// <paramref name="style"/>.
    /// <list type="bullet">
    ///   <item><see cref="VoicingStyle.Open"/> — uses the open-chord table when available;
    ///   falls back to <see cref="VoicingStyle.Barre"/> for chords not in the table.</item>
    ///   <item><see cref="VoicingStyle.Barre"/> — generates a movable chord shape anchored
    ///   on the low E string.</item>
    ///   <item><see cref="VoicingStyle.PowerChord"/> — root + perfect fifth + octave on the
    ///   low E string.</item>
    /// </list>
    /// </summary>
    public GuitarVoicing Resolve(
        Chord chord,
        VoicingStyle style = VoicingStyle.Open)
    {
        // Any style other than Barre or PowerChord, including undefined enum values, takes the
        // open path.
        return style switch
        {
            VoicingStyle.Barre       => BuildBarre(chord),
            VoicingStyle.PowerChord  => BuildPowerChord(chord),
            _                        => LookupOpen(chord) ?? BuildBarre(chord),
        };
    }

    // -------------------------------------------------------------------------
    // Internal helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Returns the MIDI note on the low E string (MIDI 40) closest to and not below
    /// MIDI 40 for <paramref name="root"/>.
    /// </summary>
    internal static int FindRootOnEString(PitchClass root)
    {
        // Adding 12 before the modulo keeps roots below E non-negative, e.g. C: (0 − 4 + 12) % 12
        // = 8 → MIDI 48; roots from E up to D# map to MIDI 40–51.
        int semitoneFromE = ((int)root - (int)PitchClass.E + 12) % 12;
        return 40 + semitoneFromE;
    }

    private static GuitarVoicing BuildBarre(Chord chord)
    {
        int root = FindRootOnEString(chord.Root);
        // The third (or sus tone) and fifth come from the chord itself, so minor, ninth, sus,
        // diminished and augmented chords keep their own tones.
        int third = chord.Intervals[1];
        int fifth = chord.Intervals[2];

        // Movable: [root, root+fifth, root+12, root+12+third, root+12+fifth, root+24]
        int[] notes =
        [
            root,
            root + fifth,
            root + 12,
            root + 12 + third,
            root + 12 + fifth,
            root + 24,
        ];

        return new GuitarVoicing($"{chord.Root} {chord.Quality} (barre)", notes);
    }

    private static GuitarVoicing BuildPowerChord(Chord chord)
    {
        int root = FindRootOnEString(chord.Root);

        // [root, root+7, root+12, -1, -1, -1]
        int[] notes = [root, root + 7, root + 12, -1, -1, -1];

        return new GuitarVoicing($"{chord.Root}5 (power)", notes);
    }

    private static GuitarVoicing? LookupOpen(Chord chord)
    {
        if (OpenVoicings.TryGetValue((chord.Root, chord.Quality), out var notes))
            return new GuitarVoicing($"{chord.Root} {chord.Quality} (open)", (int[])notes.Clone());

        // Fallback for 7th chords not in the table: try triad with base quality
        var triadQuality = chord.Quality switch
        {
            ChordQuality.Major7          => ChordQuality.Major,
            ChordQuality.Dominant7       => ChordQuality.Major,
            ChordQuality.Minor7          => ChordQuality.Minor,
            ChordQuality.HalfDiminished7 => ChordQuality.Minor,
            _                            => (ChordQuality?)null,
        };

        if (triadQuality.HasValue &&
            OpenVoicings.TryGetValue((chord.Root, triadQuality.Value), out notes))
            return new GuitarVoicing($"{chord.Root} {chord.Quality} (open)", (int[])notes.Clone());

        return null;
    }
}
