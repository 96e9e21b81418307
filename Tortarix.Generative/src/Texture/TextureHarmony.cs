using Tortarix.Generative.Generated;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.Generative.Texture;

/// <summary>
/// Reads the harmony a texture works over. Where the master has a chord, that chord is used; elsewhere,
/// the source's own notes are used. The colour changes step by step, cycling through the chord's tones
/// above its first one. With no chord, the source's top or bottom note is used instead.
/// </summary>
public static class TextureHarmony
{
    /// <summary>The harmony's colour at a tick, or <c>null</c> with nothing sounding to colour.</summary>
    public static PitchClass? ColourAt(GeneratedTrackContext context, long tick, int index)
    {
        var chord = HarmonicSlot.ActiveChordAt(context.Chords, tick);
        if (chord is not null)
        {
            var tones = chord.PitchClasses();
            if (tones.Length > 1)
            {
                // Index 0 is skipped, so the colour is never the chord's first tone. For example,
                // with four tones and indexes 0, 1, 2, 3 it picks tones 1, 2, 3, 1. A one-tone
                // chord falls through to the source instead.
                return tones[1 + index % (tones.Length - 1)];
            }
        }

        return TopSourcePitchAt(context.MasterNotes, tick);
    }

    /// <summary>
    /// The harmony's root at a tick: the chord's root where there is a chord, otherwise the source's
    /// bottom note.
    /// </summary>
    public static PitchClass? RootAt(GeneratedTrackContext context, long tick)
    {
        var chord = HarmonicSlot.ActiveChordAt(context.Chords, tick);
        return chord is not null ? chord.Root : BottomSourcePitchAt(context.MasterNotes, tick);
    }

    /// <summary>
    /// The pitch class of the highest source note sounding at a tick, or <c>null</c> where none sounds.
    /// </summary>
    public static PitchClass? TopSourcePitchAt(IReadOnlyList<NoteEvent> sourceNotes, long tick)
    {
        var sounding = SoundingAt(sourceNotes, tick);
        return sounding.Count == 0 ? null : sounding.OrderByDescending(n => n.MidiNote).First().Note.Pitch;
    }

    /// <summary>
    /// The pitch class of the lowest source note sounding at a tick, or <c>null</c> where none sounds.
    /// </summary>
    public static PitchClass? BottomSourcePitchAt(IReadOnlyList<NoteEvent> sourceNotes, long tick)
    {
        var sounding = SoundingAt(sourceNotes, tick);
        return sounding.Count == 0 ? null : sounding.OrderBy(n => n.MidiNote).First().Note.Pitch;
    }

    /// <summary>
    /// The source notes starting exactly at a tick. Where none starts there, it returns the notes that
    /// are still sounding through it.
    /// </summary>
    private static List<NoteEvent> SoundingAt(IReadOnlyList<NoteEvent> sourceNotes, long tick)
    {
        // An exact start match takes precedence, so a note attacking at the tick wins over one
        // merely held through it, even if the held note is higher or lower.
        var starting = sourceNotes.Where(n => n.StartTick == tick).ToList();
        // The end is exclusive, so a note ending exactly at the tick is not counted as sounding.
        return starting.Count > 0 ? starting : sourceNotes.Where(n => n.StartTick <= tick && n.EndTick > tick).ToList();
    }
}
