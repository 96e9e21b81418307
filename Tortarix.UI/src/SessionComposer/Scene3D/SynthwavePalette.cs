using System.Numerics;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.SessionComposer.Scene3D;

/// <summary>
/// Synthwave scene colors as RGBA vectors, derived from the kiwi
/// design tokens so the synthwave floor tracks the rest of the UI. Vectors are
/// copied into shader uniforms by <see cref="SynthwaveRenderer"/>.
/// </summary>
internal static class SynthwavePalette
{
    /// <summary>
    /// This is also the fallback for empty or malformed hex input, so a bad token shows up as black
    /// and does not throw.
    /// </summary>
    private static readonly Vector4 Black = new Vector4(0f, 0f, 0f, 1f);

    // Deep purple sky above the horizon — from the KiwiPalette crust.
    public static Vector4 SkyTop => Parse(KiwiPalette.Crust);

    // Magenta-violet just above horizon — derived from the crust + poor blend.
    public static Vector4 SkyMid => Mix(Parse(KiwiPalette.Crust), Parse(KiwiPalette.Poor), 0.22f);

    // Black floor below the horizon.
    public static Vector4 SkyBottom => Black;

    // Sun body — brand green, readable on the magenta horizon.
    public static Vector4 SunCore => Parse(KiwiPalette.Neutral);

    // Soft outer halo around the sun disc — a blend of the poor and neutral tones.
    public static Vector4 SunHalo => Mix(Parse(KiwiPalette.Poor), Parse(KiwiPalette.Neutral), 0.4f);

    // Grid line near the camera — Kiwi purple.
    public static Vector4 GridNear => Parse(KiwiPalette.Primary);

    // Grid line near the horizon (faint far fade) — brand green.
    public static Vector4 GridFar => Parse(KiwiPalette.Neutral);

    // Section start marker (the far edge of the active window).
    public static Vector4 SectionStart => Parse(KiwiPalette.Neutral);

    // Section end marker.
    public static Vector4 SectionEnd => Parse(KiwiPalette.Poor);

    // Play-now line — white so it stands out against the synthwave floor.
    public static Vector4 PlayNow => new Vector4(1f, 1f, 1f, 1f);

    // Played note — opaque primary fill.
    public static Vector4 NotePlayed => WithAlpha(Parse(KiwiPalette.Primary), 1f);

    // Ghost note — miss (cool teal).
    public static Vector4 NoteGhost => new Vector4(0.45f, 0.78f, 1f, 0.85f);

    // Suggestion note — diegetic preview (translucent green ghost).
    public static Vector4 NoteSuggestion => WithAlpha(Parse(KiwiPalette.Neutral), 0.7f);

    /// <summary>Parses "#RRGGBB" or "#RRGGBBAA" (Avalonia HexColor format) into an RGBA vector.</summary>
    private static Vector4 Parse(string hex)
    {
        // Only null, empty and wrong-length input fall back to black. A string of the right length
        // holding non-hex characters still throws from byte.Parse.
        if (string.IsNullOrEmpty(hex)) return Black;
        // TrimStart removes every leading '#', so "##RRGGBB" is also accepted.
        var cleaned = hex.TrimStart('#');
        if (cleaned.Length != 6 && cleaned.Length != 8) return Black;

        // Two hex digits per channel are read with the invariant culture. Example: "FF" gives 255,
        // which maps to 1.0, and "80" gives 128, about 0.502.
        byte r = byte.Parse(cleaned.AsSpan(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        byte g = byte.Parse(cleaned.AsSpan(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        byte b = byte.Parse(cleaned.AsSpan(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        // A six-digit color has no alpha pair, so it is opaque.
        byte a = cleaned.Length == 8 ? byte.Parse(cleaned.AsSpan(6, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) : (byte)255;

        return new Vector4(r / 255f, g / 255f, b / 255f, a / 255f);
    }

    /// <summary>
    /// t is not clamped, so values outside 0..1 extrapolate beyond both colors.
    /// </summary>
    private static Vector4 Mix(Vector4 a, Vector4 b, float t) => Vector4.Lerp(a, b, t);

    private static Vector4 WithAlpha(Vector4 color, float alpha) =>
        new Vector4(color.X, color.Y, color.Z, alpha);
}
