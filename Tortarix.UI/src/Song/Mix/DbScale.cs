using System;
using System.Globalization;

namespace Tortarix.UI.Song.Mix;

/// <summary>
/// Maps a mixer strip's normalized motion position (0 = bottom, 1 = top) to a
/// linear playback gain and back, against a -60 dB range. This is a UI display
/// curve — the underlying gain is always stored as a linear multiplier.
/// </summary>
public static class DbScale
{
    public const double MinDb = -60.0;

    public static float PositionToGain(double position)
    {
        position = Math.Clamp(position, 0.0, 1.0);
        if (position <= 0.0)
        {
            return 0f;
        }

        double db = MinDb * (1.0 - position);
        return (float)Math.Pow(10.0, db / 20.0);
    }

    public static double GainToPosition(float gain)
    {
        if (gain <= 0f)
        {
            return 0.0;
        }

        double db = 20.0 * Math.Log10(gain);
        if (db <= MinDb)
        {
            return 0.0;
        }

        if (db >= 0.0)
        {
            return 1.0;
        }

        return 1.0 - (db / MinDb);
    }

    public static double GainToDb(float gain)
    {
        return gain <= 0f ? double.NegativeInfinity : 20.0 * Math.Log10(gain);
    }

    public static string FormatDb(float gain)
    {
        double db = GainToDb(gain);
        if (double.IsNegativeInfinity(db) || db <= MinDb)
        {
            return "-∞";
        }

        return db.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);
    }
}
