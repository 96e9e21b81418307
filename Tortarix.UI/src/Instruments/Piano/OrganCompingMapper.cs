/*
 * Decides whether an instrument id belongs to the General MIDI organ family, and converts catalog
 * organ comping preset definitions into sequencer OrganCompingPattern values by copying each field
 * across.
 */
using System.Collections.Immutable;
using System.Linq;
using Tortarix.Catalog.Patterns;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Articulation;

namespace Tortarix.UI.Instruments.Piano;

internal static class OrganCompingMapper
{
    public static bool IsOrganInstrument(IInstrumentLibrary library, string? instrumentId)
    {
        if (instrumentId is null)
            return false;
        // Scans the whole library linearly. An unknown id returns false rather than throwing, and
        // so does a null id.
        var info = library.GetAll().FirstOrDefault(i => i.Id == instrumentId);
        if (info is null)
            return false;
        return info.MidiFamily == GeneralMidiFamily.Organ;
    }

    public static OrganCompingPattern MapPreset(OrganCompingPresetDefinition preset)
    {
        // A missing preset expression stays null. A present expression with no curve falls back to
        // the curve type's default value.
        return new OrganCompingPattern
        {
            Id = preset.Id,
            Name = preset.Name,
            StepsPerBar = preset.StepsPerBar,
            Steps = preset.Steps.Select(s => new OrganCompingStep(s.Action, s.Velocity)).ToImmutableArray(),
            Expression = preset.Expression is null
                ? null
                : new OrganCompingExpression
                {
                    Start = preset.Expression.Start,
                    End = preset.Expression.End,
                    Curve = preset.Expression.Curve ?? default,
                },
        };
    }
}
