namespace Tortarix.Audio.Mix;

/// <summary>
/// Ownership-based masking analysis: for each band, the band owner keeps its energy and a
/// gain-reducing carve is suggested for every other present track whose energy in that band
/// reaches the mask threshold relative to the owner. The owner of a band centred below
/// the low-ownership frequency is the track whose spectral centroid sits lowest; in every
/// higher band it's whichever track has the most energy there.
/// </summary>
public sealed class MaskingAnalyzer
{
    private readonly float _maxCutDb;
    private readonly float _presenceFloor;
    private readonly float _maskThreshold;
    private readonly float _lowOwnershipHz;

    public MaskingAnalyzer(float maxCutDb = 4f, float presenceFloor = 0.0001f, float maskThreshold = 0.25f, float lowOwnershipHz = 250f)
    {
        _maxCutDb = maxCutDb;
        _presenceFloor = presenceFloor;
        _maskThreshold = maskThreshold;
        _lowOwnershipHz = lowOwnershipHz;
    }

    public IReadOnlyList<HarmonizeSuggestion> Analyze(IReadOnlyList<TrackBandEnergy> tracks)
    {
        var perTrackMoves = new Dictionary<int, List<HarmonizeMove>>();

        for (var band = 0; band < HarmonizeBands.Count; band++)
        {
            // A track only conflicts if its band energy is at least `_maskThreshold` of the
            // owner's band energy there; tracks below the presence floor are ignored.
            var competitors = tracks.Where(t => t.EnergyAt(band) >= _presenceFloor).ToList();
            // A band needs at least two present tracks to be contested.
            if (competitors.Count < 2) continue;

            // Owners are chosen per band, so one track can own some bands and be carved in others.
            var owner = SelectOwner(competitors, band);
            var ownerEnergy = owner.EnergyAt(band);
            if (ownerEnergy <= 0f) continue;

            foreach (var track in competitors)
            {
                if (ReferenceEquals(track, owner)) continue;
                var masked = track.EnergyAt(band) / ownerEnergy;
                // Example: the owner has 0.01 and the track has 0.005, so masked is 0.5 and the
                // cut is -2 dB.
                if (masked < _maskThreshold) continue;

                // Gain-reducing carve, scaled by how badly the track is masked.
                var gainDb = -_maxCutDb * MathF.Min(masked, 1f);
                if (!perTrackMoves.TryGetValue(track.TrackId, out var moves))
                {
                    moves = new List<HarmonizeMove>();
                    perTrackMoves[track.TrackId] = moves;
                }

                moves.Add(new HarmonizeMove(band, HarmonizeBands.CenterHz[band], gainDb));
            }
        }

        return perTrackMoves.Select(kv => new HarmonizeSuggestion(kv.Key, kv.Value)).ToList();
    }

    /// <summary>
    /// A band centred below the low-ownership frequency is owned by the track whose spectral
    /// centroid is lowest; above that the most energetic track in the band owns it.
    /// </summary>
    private TrackBandEnergy SelectOwner(IReadOnlyList<TrackBandEnergy> competitors, int band)
    {
        // With the default 250 Hz, bands 0 to 2 (about 31, 73 and 173 Hz) use centroid ownership.
        // Ties keep the earlier track.
        if (HarmonizeBands.CenterHz[band] < _lowOwnershipHz)
        {
            var best = competitors[0];
            var bestCentroid = SpectralCentroid(best);
            foreach (var track in competitors.Skip(1))
            {
                var centroid = SpectralCentroid(track);
                if (centroid < bestCentroid)
                {
                    bestCentroid = centroid;
                    best = track;
                }
            }

            return best;
        }

        var owner = competitors[0];
        foreach (var track in competitors.Skip(1))
            if (track.EnergyAt(band) > owner.EnergyAt(band))
                owner = track;

        return owner;
    }

    // Energy-weighted mean of the band centre frequencies.
    private static float SpectralCentroid(TrackBandEnergy track)
    {
        float weighted = 0f, total = 0f;
        for (var band = 0; band < HarmonizeBands.Count; band++)
        {
            var energy = track.EnergyAt(band);
            weighted += HarmonizeBands.CenterHz[band] * energy;
            total += energy;
        }

        // An all-zero track gets centroid 0, which would win low-band ownership, but such tracks
        // never pass the presence floor.
        return total > 0f ? weighted / total : 0f;
    }
}
