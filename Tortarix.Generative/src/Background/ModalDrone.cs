using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Background;

/// <summary>
/// The drone for a section whose harmony never moves: the chord's root sustained
/// low with its fifth beside it and its third cutting through. Three tones for the
/// whole section, because a static harmony has nothing to voice and everything to support.
/// </summary>
public static class ModalDrone
{
    /// <summary>
    /// A two-bar vamp is a figure, not a place to sit, so it keeps its ordinary chug.
    /// </summary>
    private const int MinStaticBars = 4;

    /// <summary>
    /// True when a section-static harmony is long enough to drone under.
    /// </summary>
    public static bool IsStatic(IReadOnlyList<HarmonicSlot> sectionChords, int sectionBars) =>
        sectionBars >= MinStaticBars
        && sectionChords.Count > 0
        && sectionChords.All(slot => slot.Chord.Root == sectionChords[0].Chord.Root);

    /// <summary>
    /// Root, fifth and third for the chord's entire sounding length. The root is
    /// pinned to the bottom of the low band on its own note, never toggled to the
    /// fifth, so the lowest tone stays put.
    /// </summary>
    public static IReadOnlyList<NoteEvent> Build(
        IReadOnlyList<HarmonicSlot> sectionChords, long sectionStart, long sectionLength,
        int lowLow, int lowHigh, int midLow, int midHigh, float lowVelocity, float midVelocity)
    {
        // An empty section or non-positive length yields no drone at all.
        if (sectionChords.Count == 0 || sectionLength <= 0L)
        {
            return System.Array.Empty<NoteEvent>();
        }

        // Only the first chord is voiced, which IsStatic justifies by requiring every chord to
        // share its root.
        var pcs = sectionChords[0].Chord.PitchClasses();
        int lowCenter = (lowLow + lowHigh) / 2;
        int midCenter = (midLow + midHigh) / 2;

        var notes = new List<NoteEvent>(3);

        // Targeting lowLow puts the root in the lowest octave that fits the low band, e.g. pitch
        // class 2 with a band of 41 to 59 lands on 50.
        int root = RegisterBands.PlacePitchClass(pcs[0], lowLow, lowLow, lowHigh);
        notes.Add(new NoteEvent(Theory.Core.Note.FromMidi(root), sectionStart, sectionLength, lowVelocity));

        // The fifth follows the root in the low band: a second tone for interest,
        // kept out of the register above it.
        if (pcs.Length >= 3)
        {
            // The fifth aims at the band centre rather than above the root, so it can sound below
            // the root's octave.
            int fifth = RegisterBands.PlacePitchClass(pcs[2], lowCenter, lowLow, lowHigh);
            notes.Add(new NoteEvent(Theory.Core.Note.FromMidi(fifth), sectionStart, sectionLength, lowVelocity));
        }

        // The third goes to the mid band, one register above the root and fifth.
        if (pcs.Length >= 2)
        {
            int third = RegisterBands.PlacePitchClass(pcs[1], midCenter, midLow, midHigh);
            notes.Add(new NoteEvent(Theory.Core.Note.FromMidi(third), sectionStart, sectionLength, midVelocity));
        }

        return notes;
    }
}
