namespace Tortarix.Sequencer.Drums;

/// <summary>Per-voice tone levers.</summary>
public sealed class DrumVoiceMacros
{
    /// <summary>Pitch (0.5 = no change).</summary>
    public float Tune { get; set; } = 0.5f;

    /// <summary>Note length.</summary>
    public float Length { get; set; } = 1f;
}
