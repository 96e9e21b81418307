/*
 * Converts harmonic slots to chord slot DTOs and back, storing the root as its integer pitch class
 * and the quality by enum name. An empty slot list serializes to null, which LoadSlots ignores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.Projects.Serialization.TrackSections.Data;

internal static class ChordSerializer
{
    public static List<ChordSlotDto>? SerializeSlots(IReadOnlyList<HarmonicSlot> slots)
        => slots.Count > 0
            ? slots.Select(c => new ChordSlotDto(
                (int)c.Chord.Root, c.Chord.Quality.ToString(),
                c.StartTick, c.DurationTicks)).ToList()
            : null;

    public static void LoadSlots(List<ChordSlotDto>? dtos, Project project)
    {
        // Slots are appended, so a project that already has slots keeps them alongside the loaded
        // ones.
        if (dtos is not { Count: > 0 }) return;
        foreach (ChordSlotDto dto in dtos)
        {
            Chord chord = ChordFromDto((PitchClass)dto.Root, dto.Quality);
            project.Chords.Slots.Add(new HarmonicSlot(chord, dto.StartTick, dto.DurationTicks));
        }
    }

    public static Chord ChordFromDto(PitchClass root, string qualityStr)
    {
        // An unknown quality name falls back to Major; every known quality, ninths included,
        // reloads as itself.
        ChordQuality quality = Enum.TryParse<ChordQuality>(qualityStr, out var q)
            ? q : ChordQuality.Major;
        return Chord.OfQuality(root, quality);
    }
}
