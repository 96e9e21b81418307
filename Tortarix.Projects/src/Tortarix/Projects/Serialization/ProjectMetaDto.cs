/*
 * Project-level metadata record for serialization, with init-only properties so a loaded instance
 * is built once and not changed afterwards.
 */
using System.Collections.Generic;
using Tortarix.Projects.Serialization.Effects;

namespace Tortarix.Projects.Serialization;

internal sealed record ProjectMetaDto()
{
    public string Name { get; init; } = "";
    public double Bpm { get; init; }
    public string KeyName { get; init; } = "";
    public string? GenreName { get; init; }
    public int NextTrackNumber { get; init; }
    public List<string>? EnabledEffects { get; init; }
    public List<AudioEffectDto>? MasterEffects { get; init; }
    public string? MasterSidechainSourceTrackId { get; init; }
    public int? ChordComplexity { get; init; }
    public List<string>? TrackOrder { get; init; }
    /// <summary>
    /// Holds the flat string map from ProjectPropertiesSerializer.Save, which is null when no
    /// property is set.
    /// </summary>
    public Dictionary<string, string>? Properties { get; init; }
    /// <summary>
    /// Defaults to 1 when a new instance does not set it explicitly.
    /// </summary>
    public int Version { get; init; } = 1;
}
