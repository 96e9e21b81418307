/*
 * Maps strum patterns to and from records, one step at a time. Direction and technique travel as
 * enum names. Sustain is written as a null technique, and on load a null or unparsable technique
 * falls back to Sustain, so both forms read back the same.
 */
using System.Linq;
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Guitar;


namespace Tortarix.Projects.Serialization;

/// <summary>
/// Shared <see cref="StrumPattern"/> mapper used by <see cref="GuitarSectionSerializer"/>.
/// </summary>
internal static class StrumPatternSerializer
{
    public static StrumPatternDto ToDto(StrumPattern sp)
        => new(
            sp.Name,
            sp.Steps.Select(s => new StrumStepDto(
                s.Direction.ToString(),
                s.StringMask,
                s.Velocity,
                s.Technique == GuitarBassArticulation.Sustain ? null : s.Technique.ToString())).ToList());

    public static StrumPattern FromDto(StrumPatternDto dto)
    {
        var steps = dto.Steps.Select(s =>
        {
            // An unknown direction name defaults to Down instead of failing the load. This parse
            // is case-sensitive, unlike the technique parse.
            var dir = Enum.TryParse<StrumDirection>(s.Direction, out var d)
                ? d
                : StrumDirection.Down;
            var step = new StrumStep(dir, s.StringMask, s.Velocity)
            {
                Technique = ParseTechnique(s.Technique),
            };
            return step;
        }).ToArray();
        return new StrumPattern(dto.Name, steps);
    }

    /// <summary>
    /// Matching ignores case, so "mute" and "Mute" read alike. A null value fails the parse and
    /// gives Sustain.
    /// </summary>
    private static GuitarBassArticulation ParseTechnique(string? value)
        => Enum.TryParse<GuitarBassArticulation>(value, ignoreCase: true, out var a)
            ? a
            : GuitarBassArticulation.Sustain;
}
