using Tortarix.Theory.Core;

namespace Tortarix.Theory.Guitar;

/// <summary>
/// An immutable stringing voicing: 6 integers, one per guitar string from low E (index 0) to
/// high E (index 5). A value of <c>-1</c> means the string is skipped (muted or unused).
/// Active values are MIDI note numbers.
/// </summary>
public readonly record struct GuitarVoicing(string Name, int[] StringNotes)
{
    /// <summary>Standard 6-string guitar open string MIDI numbers: E2 A2 D3 G3 B3 E4.</summary>
    public static readonly int[] StandardOpenStrings = [40, 45, 50, 55, 59, 64];

    /// <summary>Convenience: all active (non-skipped) MIDI note numbers.</summary>
    public IEnumerable<int> ActiveNotes => StringNotes.Where(n => n >= 0);

    /// <summary>Number of strings in this voicing (always 6 for standard tuning).</summary>
    public int StringCount => StringNotes.Length;

    /// <summary>
    /// Name alone is the display text; the note array is left out.
    /// </summary>
    public override string ToString() => Name;
}
