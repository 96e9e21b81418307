namespace App.Json;

/// <summary>
/// Composed snapshot of a project, stitched from the project header, the mixer
/// data and each track's data.
/// </summary>
internal sealed record ProjectDocument
{
    public required ProjectDto Header { get; init; }

    public required PatternRecord Mixer { get; init; }

    /// <summary>
    /// Defaults to empty; FromArchive always sets it, keeping tracks in header order.
    /// </summary>
    public List<TrackSnapshot> Tracks { get; init; } = [];
}
