namespace Tortarix.Projects.Serialization.TrackSections.Data;

/// <summary>Serialized <c>WindGenerativeParams.Phrase</c>.</summary>
internal record WindPhraseDto(
    long StartTick,
    List<NoteEventDto> Notes,
    List<string> Transitions,
    string DynamicStart,
    string DynamicEnd,
    string DynamicCurve);
