namespace Tortarix.Projects.Serialization.TrackSections.Data;

/// <summary>Serialized form of <see cref="BowedStringsSection"/>.</summary>
/// <param name="Name">Section name.</param>
/// <param name="LengthTicks">Section length in ticks.</param>
/// <param name="Strokes">All bow strokes.</param>
/// <param name="ToneColor">Preset name for the rendered tone.</param>
internal record BowedStringsSectionData(
    string Name,
    long LengthTicks,
    List<BowStrokeDto>? Strokes = null,
    string? ToneColor = null) : InstrumentSectionData;

/// <summary>Serialized form of <see cref="BowStroke"/>.</summary>
/// <param name="StartTick">Absolute start tick within the section.</param>
/// <param name="Direction">"Down" or "Up".</param>
/// <param name="Notes">The pitches bowed within this stroke.</param>
/// <param name="Transitions">Inter-note transition names.</param>
/// <param name="DynamicStart">Dynamic at stroke start.</param>
/// <param name="DynamicEnd">Dynamic at stroke end.</param>
/// <param name="DynamicCurve">Name of the dynamic curve.</param>
/// <param name="Effects">Note-effect names applied to the stroke.</param>
internal record BowStrokeDto(
    long StartTick,
    string Direction,
    List<NoteEventDto> Notes,
    List<string> Transitions,
    string DynamicStart,
    string DynamicEnd,
    string DynamicCurve,
    List<string>? Effects = null);
