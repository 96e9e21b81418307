namespace Tortarix.Generative.Strings;

/// <summary>
/// A comping gesture for the strings layer. Selects what the strings do when a
/// section calls for them to contribute rhythmic activity.
/// </summary>
public enum StringCompingStyle
{
    /// <summary>
    /// SustainedPad comes first, so it is the default value of the enum.
    /// </summary>
    SustainedPad,
    RhythmicStab,
    Tremolo,
    PizzicatoRhythm,
    ArcoOstinato,
    SwellPad,
}
