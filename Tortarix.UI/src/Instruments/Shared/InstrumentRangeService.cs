using Tortarix.Sequencer.Midi;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>The MIDI notes an instrument can sound, lowest and highest inclusive.</summary>
internal sealed record PlayableKeyRange(int Low, int High);

/// <summary>
/// Key ranges of the loaded instruments, as their capabilities report them (an SFZ's regions, a
/// plug-in's declared keys).
/// </summary>
internal static class InstrumentRangeService
{
    /// <summary>
    /// The instrument's own key range, or null when no instrument is set or it reports none; the
    /// caller then picks a default around <paramref name="octave"/>. A range that cannot reach the
    /// track's octave is still the instrument's range: notes outside it would not sound.
    /// </summary>
    public static PlayableKeyRange? ComputePlayableRange(IInstrumentCapabilities capabilities, string? instrumentId, int octave)
    {
        if (string.IsNullOrEmpty(instrumentId) || capabilities.GetKeyRange(instrumentId) is not { } range)
            return null;
        return new PlayableKeyRange(Math.Clamp(range.Min, 0, 127), Math.Clamp(range.Max, 0, 127));
    }

    /// <summary>The octave holding the middle of the instrument's range (C4 = MIDI 60 is octave 4), or the fallback.</summary>
    public static int NaturalCenterOctave(IInstrumentCapabilities capabilities, string? instrumentId, int fallback)
    {
        if (ComputePlayableRange(capabilities, instrumentId, fallback) is not { } range)
            return fallback;
        return (range.Low + range.High) / 2 / 12 - 1;
    }
}
