/*
 * Builds a catalog articulation map from an Instrument. Identity fields are copied as they are,
 * each entry and its MIDI triggers are rebuilt as immutable arrays, and the free-text family is
 * turned into an ArticulationFamily value.
 */
using System.Collections.Immutable;
using System.Linq;
using Tortarix;
using Tortarix.Catalog.ArticulationMaps;

namespace App.ArticulationMapping;

internal static class ArticulationMapper
{
    /// <summary>
    /// Each trigger field is copied one to one with no checks, and ToImmutableArray evaluates both
    /// Select projections at once. A null Entries or Triggers sequence throws here.
    /// </summary>
    public static CatalogArticulationMapDefinition ToCatalogDefinition(Instrument instrument)
    {
        return new CatalogArticulationMapDefinition
        {
            Id = instrument.Id,
            Name = instrument.Name,
            PluginId = instrument.PluginId,
            InstrumentId = instrument.InstrumentId,
            InstrumentName = instrument.InstrumentName,
            Family = MapFamily(instrument.Family),
            DefaultArticulation = instrument.DefaultArticulation,
            Entries = instrument.Entries.Select(entry => new CatalogArticulationEntry
            {
                Articulation = entry.ArticulationName,
                Triggers = entry.Triggers.Select(trigger => new CatalogMidiTrigger
                {
                    Type = trigger.TriggerType,
                    Note = trigger.Note,
                    Channel = trigger.Channel,
                    LeadTimeMs = trigger.LeadTimeMs,
                    Controller = trigger.Controller,
                    Value = trigger.Value,
                    Program = trigger.Program
                }).ToImmutableArray()
            }).ToImmutableArray()
        };
    }

    private static ArticulationFamily MapFamily(string family)
    {
        // The match ignores case, so "Brass" becomes "brass" and maps to Wind, as "woodwinds"
        // does. Any other text, empty included, gives Unknown.
        return family.ToLowerInvariant() switch
        {
            "strings" => ArticulationFamily.Strings,
            "brass" => ArticulationFamily.Wind,
            "woodwinds" => ArticulationFamily.Wind,
            _ => ArticulationFamily.Unknown
        };
    }
}
