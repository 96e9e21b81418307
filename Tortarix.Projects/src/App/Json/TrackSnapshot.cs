using Model;

namespace App.Json;

/// <summary>A track record paired with its effect data.</summary>
internal sealed record TrackSnapshot(TrackRecord TrackData, Arrangement Effects);
