namespace Tortarix.Sequencer.Drums;

/// <summary>
/// Owns the seedable pseudo-random rolls behind probabilistic drum steps and ratchets,
/// kept out of <see cref="DrumEngine"/> (which only decides playback).
/// </summary>
public static class DrumRng
{
    /// <summary>
    /// Stateless, step-deterministic roll in 0..99 — a pure function of the
    /// (seed, bar, voice, step) tuple via a SplitMix64 finalizer. Because it
    /// seeds no Random instance, the roll cannot leak into any neighbouring
    /// pitched or spatial stream's Random state: drum steps update state without
    /// depending on what else is generating, and vice versa.
    /// </summary>
    public static int Roll(int seed, int bar, int voice, int step)
    {
        // seed, bar, voice and step are reinterpreted as uint bits. Negative values still mix; for
        // example -1 becomes 0xFFFFFFFF.
        ulong z = 0x9E3779B97F4A7C15UL ^ (uint)seed;
        z = Mix(z ^ (uint)bar);
        z = Mix(z ^ (uint)voice);
        z = Mix(z ^ (uint)step);
        // The result is always 0..99. The same four inputs always give the same roll, whatever
        // else has already been rolled.
        return (int)(z % 100UL);
    }

    /// <summary>SplitMix64 finalizer: a strong 64-bit avalanche.</summary>
    private static ulong Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
}
