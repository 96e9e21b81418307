using System.Globalization;

namespace Tortarix.Audio.Effects;

/// <summary>What a macro control looks like to the user.</summary>
public enum MacroKind
{
    /// <summary>Continuous rotary — drawn as a knob.</summary>
    Knob,

    /// <summary>Continuous linear — drawn as a slider.</summary>
    Slider,

    /// <summary>Two states with explicit labels.</summary>
    Toggle,

    /// <summary>A small fixed set of named approaches to choose between.</summary>
    Selector,

    /// <summary>A rhythmic volume gate; the effect popup offers to automate it.</summary>
    TranceGate,

    /// <summary>A periodic filter or pitch wobble; the effect popup offers to automate it.</summary>
    Wobble
}

/// <summary>
/// Describes one macro control so the UI can build itself from the model without knowing what
/// any effect *is*. Everything user-facing is mapped through this descriptor.
/// </summary>
/// <param name="Label">Control name, e.g. "Size".</param>
/// <param name="Kind">How to draw it.</param>
/// <param name="Min">Lower bound of the underlying DSP range.</param>
/// <param name="Max">Upper bound of the underlying DSP range.</param>
/// <param name="Default">Initial value.</param>
/// <param name="ToggleLabels">The two state labels for a <see cref="MacroKind.Toggle"/>.</param>
/// <param name="Unit">Suffix for readouts, e.g. "ms". Empty for dimensionless controls.</param>
/// <param name="DisplayMin">What to show at the bottom of the control.</param>
/// <param name="DisplayMax">What to show at the top.</param>
/// <param name="Advanced">
/// Parameters that a first-time user does not need and that rarely need to be touched once set.
/// The control surface shows these only in Advanced mode — every control stays reachable, but the
/// common case isn't buried among the ones that are almost never moved.
/// </param>
/// <param name="DisplayFormat">
/// Format specifier for the readout — "F1" shows one decimal place, "0" an integer. Formatting
/// uses CultureInfo.InvariantCulture, so the readout is the same text everywhere.
/// </param>
/// <param name="IsLogarithmic">The control maps its display range geometrically.</param>
public sealed record MacroDescriptor(
    string Label,
    MacroKind Kind,
    float Min,
    float Max,
    float Default,
    string[]? ToggleLabels = null,
    string Unit = "%",
    float DisplayMin = 0f,
    float DisplayMax = 100f,
    bool Advanced = false,
    string DisplayFormat = "0",
    bool IsLogarithmic = false)
{
    /// <summary>The readout for a value, e.g. "45 %" or "350 ms".</summary>
    /// <remarks>
    /// A display range that spans zero is a bipolar control — gain in dB, say — and gets a sign on
    /// the value; zero is shown without one.
    /// </remarks>
    public string FormatDisplay(float value)
    {
        // Maps to the display scale first, so both the bipolar and the plain readout show the same
        // converted number. Example: Min 0, Max 1, display 0 to 100, value 0.8 gives 80.
        var shown = ToDisplay(value);
        // The bipolar format ignores DisplayFormat and always rounds to an integer, with a sign on
        // positives and negatives. Example: -3.4 shows as "-3 dB", and 0 shows as "0 dB".
        if (DisplayMin < 0f && DisplayMax > 0f) return $"{shown:+0;-0;0} {Unit}";
        // The invariant culture keeps the decimal point the same in every locale. Example: "F1"
        // turns 12.25 into "12.3" or "12.2", never "12,3".
        var text = shown.ToString(DisplayFormat, CultureInfo.InvariantCulture);
        // An empty Unit gives the bare number, with no trailing space.
        return Unit.Length > 0 ? $"{text} {Unit}" : text;
    }

    /// <summary>How a macro's DSP value appears in the GUI's own scale.</summary>
    /// <remarks>
    /// Maps the DSP range linearly onto the display range, so "0.8" shows as "80 %"; the
    /// translation lives in one place so every control agrees about what a number means.
    /// </remarks>
    public float ToDisplay(float value) =>
        DisplayMin + (value - Min) / (Max - Min) * (DisplayMax - DisplayMin);
}
