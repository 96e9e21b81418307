namespace Tortarix.Audio.Mix;

/// <summary>
/// A single gain move for one band: <see cref="BandIndex"/> is the band index,
/// <see cref="CenterHz"/> the band centre, and <see cref="GainDb"/> the gain change in dB.
/// </summary>
public sealed class HarmonizeMove
{
    /// <summary>
    /// Indexes HarmonizeBands and selects the EQ parameter "Macro{index}".
    /// </summary>
    public int BandIndex { get; }
    public float CenterHz { get; }
    /// <summary>
    /// Negative for carves, roughly between -maxCutDb and 0.
    /// </summary>
    public float GainDb { get; }

    public HarmonizeMove(int bandIndex, float centerHz, float gainDb)
    {
        BandIndex = bandIndex;
        CenterHz = centerHz;
        GainDb = gainDb;
    }
}
