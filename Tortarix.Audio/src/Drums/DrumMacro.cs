namespace Tortarix.Audio.Drums;

/// <summary>
/// A per-voice macro of the built-in drum synth. The numbers are the <c>paramId</c> that
/// <c>KS_SetDrumParam</c> receives: 0 tune, 1 length.
/// </summary>
public enum DrumMacro
{
    Tune = 0,
    Length = 1,
}
