namespace Tortarix.Audio.Sfz;

public sealed partial class SfzMidiOutput
{
    /// <summary>
    /// How soon after the previous note stopped a Legato note still glides from it: 100 ms, which
    /// covers the gap between two slurred notes on one scheduler tick or played by hand.
    /// </summary>
    private const long LegatoWindowMs = 100;
}
