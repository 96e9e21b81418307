namespace Tortarix.Genre.Model;

/// <summary>
/// Central place for pattern preset keys used in preset computation.
/// These keys match pattern IDs used in config files and melody structures.
/// </summary>
public static class PatternPresetKeys
{
    /// <summary>
    /// Keys are compared as exact strings, so casing such as "chordProgression" must match config
    /// files and melody pattern IDs.
    /// </summary>
    public const string Drums = "drums";
    public const string Bass = "bass";
    public const string Arpeggio = "arpeggio";
    public const string ChordProgression = "chordProgression";
    public const string PianoArticulation = "pianoArticulation";
    public const string WindPhrase = "windPhrase";
    public const string OrganComping = "organComping";
    public const string StringBowing = "stringBowing";
    public const string Strum = "strum";
}
