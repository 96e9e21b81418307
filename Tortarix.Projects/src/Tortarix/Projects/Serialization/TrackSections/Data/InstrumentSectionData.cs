namespace Tortarix.Projects.Serialization.TrackSections.Data;

/// <summary>
/// Abstract base for all instrument section data (Melodic, Voice, Guitar).
/// </summary>
abstract record InstrumentSectionData { }
