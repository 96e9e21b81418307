/*
 * Converts MIDI ticks at 480 per quarter note to milliseconds at a tempo clamped to 20–300 BPM;
 * for example, 480 ticks at 120 BPM gives 500.
 */
namespace Tortarix.Core;

public sealed class TickTiming
{
    public const int Ppq = 480;

    private double _bpm = 120.0;
    public double Bpm
    {
        get => _bpm;
        set => _bpm = Math.Clamp(value, 20.0, 300.0);
    }
    public int TicksToMs(long ticks) => (int)Math.Round(ticks * 60000.0 / (_bpm * Ppq));
}
