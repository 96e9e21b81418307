namespace Tortarix.Audio.Vst3;

/// <summary>Three-band EQ of one sample voice or clip, mirroring <c>SampleEq</c> in the native host.</summary>
public struct SampleEq
{
    public EqBand Band1;
    public EqBand Band2;
    public EqBand Band3;

    /// <summary>Zero gain on every band, at the frequencies of <see cref="Sfz.ResolvedEq.Bypassed"/>.</summary>
    public static SampleEq Bypassed => new()
    {
        Band1 = new EqBand { Freq = 50f, Bw = 1f },
        Band2 = new EqBand { Freq = 500f, Bw = 1f },
        Band3 = new EqBand { Freq = 5000f, Bw = 1f },
    };
}
