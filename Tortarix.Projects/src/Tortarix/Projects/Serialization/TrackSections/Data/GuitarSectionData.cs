/*
 * Holds a guitar section's serialized fields: name, tick length, chords, an optional fill with its
 * bar, a strum pattern and int-keyed overrides.
 */
using System.Collections.Generic;

namespace Tortarix.Projects.Serialization.TrackSections.Data;

/// <summary>
/// On-disk shape for <see cref="Tortarix.TrackSections.Guitar.GuitarSection"/>.
/// </summary>
sealed record GuitarSectionData : InstrumentSectionData
{
    public string Name { get; init; } = "";
    public long LengthTicks { get; init; }
    public List<ChordEventDto>? Chords { get; init; }
    /// <summary>
    /// Same type as this record, so a fill can nest another fill.
    /// </summary>
    public GuitarSectionData? Fill { get; init; }
    public int FillBar { get; init; }
    public StrumPatternDto? StrumPattern { get; init; }
    public Dictionary<int, StrumPatternDto>? PerBarStrumOverrides { get; init; }
}
