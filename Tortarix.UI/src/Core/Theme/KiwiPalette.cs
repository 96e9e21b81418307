/*
 * Defines two colour sets as records of hex strings and exposes them through static properties
 * that read whichever set is active at the moment of the call. Many property names are aliases of
 * the same record slot, so one theme change moves them all together. SetTheme and ToggleTheme
 * switch the active set and raise ThemeChanged, after which listeners must read the properties
 * again, because values already turned into brushes keep the old colour.
 */
using System;

namespace Tortarix.UI.Core.Theme;

public sealed record KiwiTheme(
    string Bg,
    string Surface,
    string SurfaceRaised,
    string Input,
    string Hover,
    string Border,
    string TextPrimary,
    string TextSecondary,
    string Accent,
    string AccentBright,
    string AccentDim,
    string Neutral,
    string Poor);

/// <summary>
/// Studio themes: <see cref="DarkTheme"/> is the default; <see cref="LightTheme"/> is a legible parchment counterpart.
/// </summary>
public static class KiwiPalette
{
    public static readonly KiwiTheme DarkTheme = new(
        Bg: "#362B14",
        Surface: "#151D0D",
        SurfaceRaised: "#1F2A15",
        Input: "#202C19",
        Hover: "#2B3D23",
        Border: "#38442A",
        TextPrimary: "#E2E8DD",
        TextSecondary: "#829079",
        Accent: "#76A035",
        AccentBright: "#8DC63F",
        AccentDim: "#4E6B23",
        Neutral: "#D0A828",
        Poor: "#C84830");

    public static readonly KiwiTheme LightTheme = new(
        Bg: "#F2EBD6",
        Surface: "#FFFFFF",
        SurfaceRaised: "#F5F2E8",
        Input: "#FAF8EE",
        Hover: "#E4ECDD",
        Border: "#C9CFB8",
        TextPrimary: "#1A1F14",
        TextSecondary: "#6B7A65",
        Accent: "#5A8A1A",
        AccentBright: "#76A035",
        AccentDim: "#3D6010",
        Neutral: "#B58F1E",
        Poor: "#B83A28");

    public static KiwiTheme Active { get; private set; } = DarkTheme;

    /// <summary>
    /// Base and Mantle read the record's Surface slot, whereas the Surface property below reads
    /// SurfaceRaised.
    /// </summary>
    public static string Base => Active.Surface;

    public static string Accent => Active.Accent;
    public static string AccentBright => Active.AccentBright;
    public static string AccentDim => Active.AccentDim;
    public static string Bg => Active.Bg;
    public static string Border => Active.Border;
    public static string Hover => Active.Hover;
    public static string Input => Active.Input;
    public static string SurfaceRaised => Active.SurfaceRaised;
    public static string TextPrimary => Active.TextPrimary;
    public static string TextSecondary => Active.TextSecondary;

    public static string Crust => Active.Bg;

    public static string Fretboard => Active.Border;
    public static string FurDark => Active.SurfaceRaised;
    public static string FurMid => Active.Border;
    public static string Good => Active.Accent;

    /// <summary>
    /// Record equality compares values, so any theme with the same colours as DarkTheme counts as
    /// dark, even a separate instance.
    /// </summary>
    public static bool IsDark => Active == DarkTheme;

    public static string Lime => Active.Accent;
    public static string Mantle => Active.Surface;
    public static string Neutral => Active.Neutral;

    public static string Overlay0 => Active.SurfaceRaised;
    public static string Overlay1 => Active.Border;
    public static string Poor => Active.Poor;
    public static string Primary => Active.Accent;

    /// Hint / tip blue.
    public const string Hint = "#5b9bd5";

    public static string SubText0 => Active.TextSecondary;
    public static string SubText1 => Active.TextSecondary;

    public static string Surface => Active.SurfaceRaised;
    public static string Text => Active.TextPrimary;

    public static event Action? ThemeChanged;

    public static void SetTheme(KiwiTheme theme)
    {
        // This is a reference comparison: passing the same instance does nothing and raises no
        // event, while an equal-valued copy still replaces Active and notifies.
        if (ReferenceEquals(Active, theme))
            return;

        Active = theme;
        // The event is raised after Active is set, so handlers already see the new colours.
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// Any active theme that is not equal to DarkTheme, including a custom one, toggles to
    /// DarkTheme.
    /// </summary>
    public static void ToggleTheme() =>
        SetTheme(Active == DarkTheme ? LightTheme : DarkTheme);
}
