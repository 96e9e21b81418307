/*
 * Converts an SFZ key value into a MIDI note number, either from a plain integer or from a note
 * name made of a letter, an optional '#' or 'b', and a signed octave.
 */
using System.Globalization;

namespace Tortarix.FileFormats.Sfz.Parser;

internal static class SfzNoteParser
{
    public static bool TryParse(string value, out int midiNote)
    {
        midiNote = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;

        // Plain integers are accepted from -1 to 127, but note names must land in 0 to 127.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out midiNote))
            return midiNote is >= -1 and <= 127;

        string lower = value.Trim().ToLowerInvariant();
        int pos = 0;

        if (pos >= lower.Length || lower[pos] is < 'a' or > 'g') return false;
        int baseNote = lower[pos] switch
        {
            'c' => 0, 'd' => 2, 'e' => 4, 'f' => 5, 'g' => 7, 'a' => 9, 'b' => 11, _ => -1
        };
        if (baseNote < 0) return false;
        pos++;

        int accidental = 0;
        if (pos < lower.Length && lower[pos] == '#') { accidental = 1; pos++; }
        else if (pos < lower.Length && lower[pos] == 'b') { accidental = -1; pos++; }

        if (pos >= lower.Length) return false;
        if (!int.TryParse(lower[pos..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int octave))
            return false;

        // Octave -1 starts at 0, so "c4" gives (4+1)*12+0 = 60 and "bb3" gives 48+11-1 = 58.
        midiNote = (octave + 1) * 12 + baseNote + accidental;
        return midiNote is >= 0 and <= 127;
    }
}
