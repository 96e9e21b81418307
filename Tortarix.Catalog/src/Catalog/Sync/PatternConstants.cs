namespace Tortarix;

/// <summary>Defaults the pattern mapper gives fields a catalog entry leaves out.</summary>
internal static class Defaults
{
    /// <summary>The time signature of a pattern that names none, as the pattern records default to.</summary>
    public const string TimeSignature = "4/4";
}

/// <summary>
/// Effect slot names a catalog effect combo may carry, as the mapper compares them after
/// lowering the text: each is its slot's name in lower case.
/// </summary>
internal static class EffectSlots
{
    public const string Eq = "eq";
    public const string Reverb = "reverb";
    public const string Delay = "delay";
    public const string Flanger = "flanger";
    public const string Phaser = "phaser";
    public const string Compressor = "compressor";
    public const string Vibrato = "vibrato";
    public const string DigitalFx = "digitalfx";
}

/// <summary>
/// The event types of a piano articulation pattern, and the accent an event of unknown type gets
/// ("sf", the mildest sforzando).
/// </summary>
internal static class ArticulationEventTypes
{
    public const string Sforzando = "sforzando";
    public const string PedalChange = "pedalChange";
    public const string DampenStrings = "dampenStrings";
    public static readonly string DefaultAccent = "sf";
}
