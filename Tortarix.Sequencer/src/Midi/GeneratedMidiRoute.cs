using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Midi;

/// <summary>
/// A resolved Generated-track routing decision: the Generated transform track's own identity
/// and the synthesiser or sampler track whose instrument receives its MIDI stream.
/// </summary>
public readonly record struct GeneratedMidiRoute(Track Source, Track Destination);

/// <summary>
/// Pre-resolved routing table: lookups are a single dictionary read against a table built
/// up front.
/// </summary>
public sealed class GeneratedMidiRouteTable
{
    /// <summary>
    /// Keyed by the native track id of the Generated source track, which must be positive to be
    /// stored.
    /// </summary>
    private readonly Dictionary<int, GeneratedMidiRoute> _bySourceNativeId;

    private GeneratedMidiRouteTable(Dictionary<int, GeneratedMidiRoute> bySourceNativeId) =>
        _bySourceNativeId = bySourceNativeId;

    public bool IsEmpty => _bySourceNativeId.Count == 0;

    public IReadOnlyCollection<int> SourceNativeTrackIds => _bySourceNativeId.Keys;

    /// <summary>
    /// Resolves every Generated transform track's destination once, up front, from the session's
    /// track list: a reference to a missing, self, or unregistered target resolves to
    /// no route rather than throwing.
    /// </summary>
    public static GeneratedMidiRouteTable Build(IEnumerable<Track> tracks)
    {
        // Materialised once so the input sequence is enumerated only once across both passes.
        var snapshot = tracks.ToList();
        var tracksById = new Dictionary<string, Track>(snapshot.Count);
        foreach (var track in snapshot)
        {
            // With duplicate ids the later track wins.
            tracksById[track.Id] = track;
        }

        var bySourceNativeId = new Dictionary<int, GeneratedMidiRoute>();
        foreach (var track in snapshot)
        {
            // Tracks without a positive native id cannot be looked up at playback, so they get no
            // route.
            if (track.NativeTrackId <= 0)
            {
                continue;
            }

            var properties = track.PropertiesOrNull;
            // Each check drops the route quietly: no properties, no or empty destination, a
            // self-reference, an unknown id, a destination without a native id, or one with no
            // instrument.
            if (properties is null
                || !properties.TryGet(TrackProperties.GeneratedMidiDestination, out string target)
                || string.IsNullOrEmpty(target)
                || target == track.Id
                || !tracksById.TryGetValue(target, out var destination)
                || destination.NativeTrackId <= 0
                || string.IsNullOrEmpty(destination.InstrumentId))
            {
                continue;
            }

            // Two sources sharing a native id keep only the later one's route.
            bySourceNativeId[track.NativeTrackId] = new GeneratedMidiRoute(track, destination);
        }

        return new GeneratedMidiRouteTable(bySourceNativeId);
    }

    public bool TryResolve(int sourceNativeTrackId, out GeneratedMidiRoute route) =>
        _bySourceNativeId.TryGetValue(sourceNativeTrackId, out route);
}
