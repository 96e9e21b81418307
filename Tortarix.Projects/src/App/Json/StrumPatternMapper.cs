/*
 * Maps a strum pattern's name and steps to a Group of Items and back. Direction and technique are
 * stored as enum names, and a name that does not parse falls back to the enum's default value.
 */
using Tortarix;
using Tortarix.Sequencer.Guitar;
using Model;

namespace App.Json;

/// <summary>Converts strum patterns to and from their persisted data.</summary>
internal static class StrumPatternMapper
{
    public static Group ToData(StrumPattern pattern)
    {
        return new Group(
            pattern.Name,
            pattern.Steps.Select(s => new Item(
                s.Direction.ToString(),
                s.StringMask,
                s.Velocity,
                s.Technique != default ? s.Technique.ToString() : null)).ToList());
    }

    public static StrumPattern ToStrumPattern(Group dto)
    {
        var steps = dto.GetItems()
            .Select(i => new StrumStep(
                Enum.TryParse<StrumDirection>(i.GetLabel(), out var direction) ? direction : default,
                i.GetPriority(),
                i.GetWeight())
            {
                Technique = ParseTechnique(i.Technique),
            })
            .ToArray();

        return new StrumPattern(dto.GetTitle(), steps);
    }

    /// <summary>
    /// Parsing ignores case. Null, empty or unknown text yields the default articulation.
    /// </summary>
    private static GuitarBassArticulation ParseTechnique(string? value)
    {
        if (!Enum.TryParse<GuitarBassArticulation>(value, true, out var technique))
        {
            return default;
        }

        return technique;
    }
}
