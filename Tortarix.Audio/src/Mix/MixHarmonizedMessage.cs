namespace Tortarix.Audio.Mix;

/// <summary>
/// Published on the message bus after a harmonization pass has been applied.
/// </summary>
public sealed class MixHarmonizedMessage
{
    /// <summary>
    /// Published only after the EQ settings have been set on every matched track.
    /// </summary>
    public HarmonizeResult Result { get; }

    public MixHarmonizedMessage(HarmonizeResult result)
    {
        Result = result;
    }
}
