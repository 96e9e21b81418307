/*
 * Records for effects configuration as JSON: a file maps string keys to section settings, each
 * holding optional effects, note overrides grouped by integer key, and automation lanes.
 */
using Tortarix.Core;

namespace Tortarix.Projects.Serialization.Effects;

/// <summary>
/// JSON DTOs for effects configuration.
/// </summary>
internal record TrackEffectsFileDto(Dictionary<string, SectionEffectsDto> Sections);

/// <summary>
/// Every member defaults to null, so a section can leave out any of its three parts.
/// </summary>
internal record SectionEffectsDto(
    List<AudioEffectDto>? Effects = null,
    Dictionary<int, List<NoteEffectOverrideDto>>? NoteOverrides = null,
    List<AutomationLaneDto>? AutomationLanes = null);

internal record NoteEffectOverrideDto(
    string Slot,
    bool Enabled,
    string? PresetName = null,
    Dictionary<string, EffectValue>? Parameters = null);
