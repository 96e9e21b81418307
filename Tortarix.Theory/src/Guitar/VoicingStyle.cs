namespace Tortarix.Theory.Guitar;

/// <summary>High level intention of a voicing</summary>
public enum VoicingStyle
{
    /// <summary>Open chord using standard tuning patterns</summary>
    Open,
    /// <summary>Movable chord shape, typically played with barre</summary>
    Barre,
    /// <summary>Power chord - root and fifth (optionally octave)</summary>
    PowerChord,
}
