using System.Diagnostics;

namespace Tortarix.Sequencer;

/// <summary>
/// Tick-based master clock for the step sequencer.
/// All timing decisions reference ticks — tempo changes are instantaneous.
/// </summary>
public sealed class SequencerClock
{
    /// <summary>Pulses per quarter note — MIDI standard resolution.</summary>
    public const int Ppq = 480;

    /// <summary>Ticks for common durations.</summary>
    public const long DoubleWholeNote = 3840; // 8×PPQ — breve
    public const long WholeNote = 1920; // 4×PPQ
    public const long HalfNote = 960;
    public const long QuarterNote = 480;
    public const long EighthNote = 240;
    public const long SixteenthNote = 120;
    public const long TripletEighth = 160; // 2/3 of eighth
    public const long LegatoOverlap = 20;

    /// <summary>All available note durations for the duration picker.</summary>
    public static readonly long[] Durations = [SixteenthNote, EighthNote, QuarterNote, HalfNote, WholeNote];
    public static readonly string[] DurationLabels = ["1/16", "1/8", "1/4", "1/2", "1"];
    public static readonly string[] DurationNames = ["Sixteenth", "Eighth", "Quarter", "Half", "Whole"];

    /// <summary>Get the display label for a duration in ticks.</summary>
    public static string? DurationLabel(long ticks)
    {
        // IndexOf is an exact match, so a tick count outside Durations (a triplet, a dotted value,
        // a legato-adjusted length) gets null rather than the nearest label.
        int idx = Array.IndexOf(Durations, ticks);
        return idx < 0 ? null : DurationLabels[idx];
    }

    /// <summary>Get the name for a duration in ticks.</summary>
    public static string? DurationName(long ticks)
    {
        int idx = Array.IndexOf(Durations, ticks);
        return idx < 0 ? null : DurationNames[idx];
    }

    /// <summary>Advance to next larger duration (capped at largest).</summary>
    public static long NextLargerDuration(long current)
    {
        // A value between two entries steps to the entry above the first one not smaller than it,
        // so 300 ticks (between 240 and 480) becomes 960, not 480; anything at or above the last
        // entry stays at 1920.
        for (int i = 0; i < Durations.Length - 1; i++)
            if (Durations[i] >= current) return Durations[i + 1];
        return Durations[^1];
    }

    /// <summary>Advance to next smaller duration (capped at smallest).</summary>
    public static long NextSmallerDuration(long current)
    {
        // Mirror of NextLargerDuration: 300 ticks becomes 120, and anything at or below 120 stays
        // at 120.
        for (int i = Durations.Length - 1; i > 0; i--)
            if (Durations[i] <= current) return Durations[i - 1];
        return Durations[0];
    }

    /// <summary>Parse a time signature string like "4/4" or "3/8" into (numerator, denominator).</summary>
    public static (int Numerator, int Denominator) ParseTimeSignature(string? ts)
    {
        if (ts is null) return (4, 4);
        int slash = ts.IndexOf('/');
        // A leading slash, non-numeric parts or a zero or negative part all fall back to 4/4, so
        // callers never see a zero denominator.
        if (slash <= 0 || !int.TryParse(ts.AsSpan(0, slash), out int num) ||
            !int.TryParse(ts.AsSpan(slash + 1), out int den) || num <= 0 || den <= 0)
            return (4, 4); // safe fallback
        return (num, den);
    }

    private readonly Stopwatch _stopwatch = new();
    private long _startTick;
    private double _bpm = 120.0;

    public double Bpm
    {
        get => _bpm;
        // Clamping keeps ticksPerSecond between 16 and 2400, so the tick and time conversions
        // never divide by zero.
        set => _bpm = Math.Clamp(value, 20.0, 300.0);
    }

    public long CurrentTick
    {
        get
        {
            // A stopped clock keeps its elapsed time, so CurrentTick freezes where it stopped
            // rather than dropping back to _startTick.
            double secondsElapsed = _stopwatch.Elapsed.TotalSeconds;
            // At 120 BPM this is 120 / 60 × 480 = 960 ticks per second.
            double ticksPerSecond = _bpm / 60.0 * Ppq;
            return _startTick + (long)(secondsElapsed * ticksPerSecond);
        }
    }

    public bool IsRunning => _stopwatch.IsRunning;

    public void Start(long fromTick = 0)
    {
        // Restart zeroes the elapsed time, so the tick count after a restart is measured from
        // fromTick and not from the earlier run.
        _startTick = fromTick;
        _stopwatch.Restart();
    }

    public void Stop()
    {
        _stopwatch.Stop();
    }

    /// <summary>Ticks per bar in 4/4 time.</summary>
    public static long TicksPerBar => WholeNote;

    /// <summary>Ticks per beat (quarter note).</summary>
    public static long TicksPerBeat => QuarterNote;

    /// <summary>Ticks per bar for arbitrary time signature.</summary>
    public static long TicksPerBarForSignature(int numerator, int denominator)
    {
        // Ticks per beat unit × beats per bar
        return WholeNote / denominator * numerator;
    }

    /// <summary>Convert a tick position to wall time relative to clock start.</summary>
    public TimeSpan TickToTime(long tick)
    {
        // Measured from the last start tick at the current tempo, so a tempo change also moves
        // positions already passed.
        long delta = tick - _startTick;
        double ticksPerSecond = _bpm / 60.0 * Ppq;
        return TimeSpan.FromSeconds(delta / ticksPerSecond);
    }
}
