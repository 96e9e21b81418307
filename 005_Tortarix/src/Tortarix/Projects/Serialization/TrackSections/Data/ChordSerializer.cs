using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.Projects.Serialization.TrackSections.Data;

internal static class ChordSerializer
{
    /// <summary>
    /// No slots are written as null rather than an empty list; LoadSlots treats null and empty the
    /// same.
    /// </summary>
    public static List<ChordSlotDto>? SerializeSlots(IReadOnlyList<HarmonicSlot> slots)
        => slots.Count > 0
            ? slots.Select(c => new ChordSlotDto(
                (int)c.Chord.Root, c.Chord.Quality.ToString(),
                c.StartTick, c.DurationTicks)).ToList()
            : null;

    /// <summary>
    /// Appends to the existing slots without clearing them, so loading twice into one project
    /// duplicates chords.
    /// </summary>
    public static void LoadSlots(List<ChordSlotDto>? dtos, Project project)
    {
        if (dtos is not { Count: > 0 }) return;
        foreach (ChordSlotDto dto in dtos)
        {
            // The root int is cast without a range check, so an out-of-range value becomes an
            // undefined PitchClass.
            Chord chord = ChordFromDto((PitchClass)dto.Root, dto.Quality);
            project.Chords.Slots.Add(new HarmonicSlot(chord, dto.StartTick, dto.DurationTicks));
        }
    }

    public static Chord ChordFromDto(PitchClass root, string qualityStr)
    {
        // An unknown quality name falls back to Major, and so does any quality not listed in the
        // switch.
        ChordQuality quality = Enum.TryParse<ChordQuality>(qualityStr, out var q)
            ? q : ChordQuality.Major;
        return quality switch
        {
            ChordQuality.Minor => Chord.Minor(root),
            ChordQuality.Diminished => Chord.Diminished(root),
            ChordQuality.Augmented => Chord.Augmented(root),
            ChordQuality.Major7th => Chord.Major7th(root),
            ChordQuality.Minor7th => Chord.Minor7th(root),
            ChordQuality.Dominant7th => Chord.Dominant7th(root),
            ChordQuality.Diminished7th => Chord.Diminished7th(root),
            ChordQuality.HalfDiminished7th => Chord.HalfDiminished7th(root),
            ChordQuality.Sus2 => Chord.Sus2(root),
            ChordQuality.Sus4 => Chord.Sus4(root),
            _ => Chord.Major(root)
        };
    }
}
