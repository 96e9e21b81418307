/*
 * Plain records that System.Text.Json maps to and from project JSON: a timeline holding sections
 * and chord slots, and a per-track record with its mixer settings, instrument, effects, sections
 * and generator inputs. The properties are init-only, so the serializer builds each record with
 * its parameterless constructor and sets only the keys present in the JSON. Any key left out keeps
 * its initializer value, so nullable members stay null and the others keep their defaults.
 */
using System.Text.Json;
using Tortarix.Projects.Serialization.Effects;
using Tortarix.Projects.Serialization.Instruments;
using Tortarix.Projects.Serialization.TrackSections;
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects.Serialization;

/// <summary>
/// JSON serialization DTOs for tracks and timeline data.
/// </summary>
internal sealed record TimelineDto
{
    public List<SectionDto>? Sections { get; init; }
    public List<ChordSlotDto>? Chords { get; init; }
}

/// <summary>
/// Holds one track's saved state; the nested instrument config and effect list are converted by
/// their own DTO types.
/// </summary>
internal sealed record TrackFileDto
{
    public string Name { get; init; } = "";
    public string? PluginName { get; init; }
    public string? InstrumentId { get; init; }
    public float Volume { get; init; }
    public bool Muted { get; init; }
    public bool Solo { get; init; }
    /// <summary>
    /// A file without a Type key loads as "Melodic".
    /// </summary>
    public string Type { get; init; } = "Melodic";
    public string? Id { get; init; }
    public TrackConfigDto? Instrument { get; init; }
    public List<AudioEffectDto>? Effects { get; init; }
    public string? PluginState { get; init; }
    public int? Octave { get; init; }
    /// <summary>
    /// Defaults to true, so only an explicit false in the JSON turns it off.
    /// </summary>
    public bool AutoEffectOrder { get; init; } = true;
    public List<int>? EffectOrder { get; init; }
    public string? GhostNoteSourceTrackId { get; init; }
    /// <summary>
    /// System.Text.Json writes the int keys as JSON property-name strings and parses them back into
    /// ints on load.
    /// </summary>
    public Dictionary<int, float>? CcOverrides { get; init; }
    public Dictionary<string, TrackSectionDto>? Sections { get; init; }
    public string? DefaultArticulation { get; init; }
    public Dictionary<string, string>? Properties { get; init; }
    public string? LayerSourceTrackId { get; init; }
    public int LayerSemitoneOffset { get; init; }
    public float Pan { get; init; }
    public string? DrumPieceSourceTrackId { get; init; }
    public string? DrumPieceRole { get; init; }
    public string? SourceTrackId { get; init; }
    public string? GeneratorRecipeId { get; init; }
    public string? GeneratorScript { get; init; }
    /// <summary>
    /// Reads as 0 when the key is absent.
    /// </summary>
    public int GenerationSeed { get; init; }
}
