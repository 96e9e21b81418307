namespace Tortarix.Audio.Mix;

/// <summary>
/// A track's measured linear energy per <see cref="HarmonizeBands"/> band.
/// </summary>
public sealed class TrackBandEnergy
{
    /// <summary>
    /// Holds the native track id that MeasureAsync reads, not a sequencer index.
    /// </summary>
    public int TrackId { get; }
    public IReadOnlyList<float> BandEnergy { get; }

    public TrackBandEnergy(int trackId, IReadOnlyList<float> bandEnergy)
    {
        TrackId = trackId;
        BandEnergy = bandEnergy;
    }

    /// <summary>
    /// Out-of-range indices return 0, which is below any positive presence floor.
    /// </summary>
    public float EnergyAt(int bandIndex) =>
        bandIndex >= 0 && bandIndex < BandEnergy.Count ? BandEnergy[bandIndex] : 0f;
}
