using Tortarix.Generative.Background;

namespace Tortarix.Generative.Texture;

/// <summary>
/// Finds the band a texture sounds in, either <b>above</b> or <b>below</b> the source. It starts from
/// the register <see cref="AirOffset"/> semitones beyond the source's extreme and walks outward. It takes
/// the nearest band that is wide enough within the allowed range and not crowded by the other layers;
/// failing that, it takes the nearest band that is wide enough.
/// </summary>
public static class TextureTarget
{
    /// <summary>The narrowest span, in semitones, a usable window must have.</summary>
    private const int MinBandWidth = 11;

    /// <summary>How far beyond the source's extreme the texture's target sits, in semitones.</summary>
    public const int AirOffset = 12;

    /// <summary>
    /// The window above the source: the nearest band that is wide enough and not crowded, otherwise the
    /// nearest band that is wide enough, or <c>null</c> where none is wide enough.
    /// </summary>
    public static TextureWindow? Above(int sourceHigh, RegisterOccupancy occupancy, int lowMidi, int highMidi)
    {
        // The target is clamped first, so a source near the top of the range still searches from a
        // band inside it.
        var target = Math.Clamp(sourceHigh + AirOffset, lowMidi, highMidi);
        var start = RegisterBands.Of(target);
        var candidates = RegisterBands.All
            .Where(b => b >= start)
            .OrderBy(b => b)
            .Select(b => new TextureWindow(b, RegisterBands.LowMidi(b), RegisterBands.HighMidi(b), target))
            .Select(w => new TextureWindow(w.Band, Math.Max(w.LowMidi, lowMidi), Math.Min(w.HighMidi, highMidi),
                Math.Clamp(target, Math.Max(w.LowMidi, lowMidi), Math.Min(w.HighMidi, highMidi))))
            .Where(w => w.HighMidi - w.LowMidi >= MinBandWidth)
            .ToList();

        TextureWindow? nearest = null;
        foreach (var candidate in candidates)
        {
            // The first candidate is the nearest to the target, since bands are ordered outward.
            // It is kept as the fallback when every band is crowded.
            nearest ??= candidate;
            if (!occupancy.IsCrowded(candidate.Band))
            {
                return candidate;
            }
        }

        return nearest;
    }

    /// <summary>The mirror: the window beneath the source, nearest first.</summary>
    public static TextureWindow? Below(int sourceLow, RegisterOccupancy occupancy, int lowMidi, int highMidi)
    {
        // The mirror of Above: bands are taken at or below the start band, ordered downward.
        var target = Math.Clamp(sourceLow - AirOffset, lowMidi, highMidi);
        var start = RegisterBands.Of(target);
        var candidates = RegisterBands.All
            .Where(b => b <= start)
            .OrderByDescending(b => b)
            .Select(b => new TextureWindow(b, RegisterBands.LowMidi(b), RegisterBands.HighMidi(b), target))
            .Select(w => new TextureWindow(w.Band, Math.Max(w.LowMidi, lowMidi), Math.Min(w.HighMidi, highMidi),
                Math.Clamp(target, Math.Max(w.LowMidi, lowMidi), Math.Min(w.HighMidi, highMidi))))
            .Where(w => w.HighMidi - w.LowMidi >= MinBandWidth)
            .ToList();

        TextureWindow? nearest = null;
        foreach (var candidate in candidates)
        {
            nearest ??= candidate;
            if (!occupancy.IsCrowded(candidate.Band))
            {
                return candidate;
            }
        }

        return nearest;
    }
}

/// <summary>
/// Where a texture sounds: its <paramref name="Band"/>, the usable MIDI span from
/// <paramref name="LowMidi"/> to <paramref name="HighMidi"/> within it after clamping to the allowed range,
/// and the <paramref name="TargetMidi"/> its colour is centred on, which lies
/// <see cref="TextureTarget.AirOffset"/> beyond the source, clamped into the span.
/// </summary>
public sealed record TextureWindow(RegisterBand Band, int LowMidi, int HighMidi, int TargetMidi);
