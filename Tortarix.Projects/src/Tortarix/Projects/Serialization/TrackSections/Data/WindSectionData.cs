namespace Tortarix.Projects.Serialization.TrackSections.Data;

/// <summary>Serialized wind track section payload stored in <c>project.json</c>.</summary>
internal record WindSectionData(
    string Name,
    long LengthTicks,
    List<WindPhraseDto>? Phrases = null,
    string? ToneMode = null) : InstrumentSectionData;
