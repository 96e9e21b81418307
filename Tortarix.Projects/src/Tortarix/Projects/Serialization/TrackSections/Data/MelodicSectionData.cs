using System.Collections.Generic;

namespace Tortarix.Projects.Serialization.TrackSections.Data;

/// <summary>
/// On-disk shape for <see cref="Tortarix.TrackSections.General.MelodicSection"/>.
/// </summary>
record MelodicSectionData(string Name, long LengthTicks, List<NoteEventDto>? Events = null)
    : InstrumentSectionData;
