namespace Tortarix.Projects.Serialization.Instruments;

/// <summary>Per-track settings; concrete derived records per section type in project JSON.</summary>
internal abstract record TrackConfigDto;
