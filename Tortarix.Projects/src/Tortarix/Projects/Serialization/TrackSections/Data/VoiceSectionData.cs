using System.Collections.Generic;

namespace Tortarix.Projects.Serialization.TrackSections.Data;

/// <summary>
/// On-disk shape for <see cref="Tortarix.TrackSections.Voice.VoiceSection"/>.
/// All take/render/layer fields are optional — a bare voice section with just
/// a name and length still loads cleanly.
/// </summary>
record VoiceSectionData(
    string Name, long LengthTicks,
    VoiceTakeDto? Take = null,
    List<VoiceNoteDto>? Notes = null,
    AudioClipDto? Rendered = null,
    VoiceRenderParamsDto? Params = null,
    List<VoiceLayerDto>? Voices = null)
    : InstrumentSectionData;
