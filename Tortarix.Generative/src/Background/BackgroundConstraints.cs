namespace Tortarix.Generative.Background;

/// <summary>
/// Defaults of <see cref="BackgroundOptions"/>. No value is given anywhere else, so these are
/// chosen: the register is the pad range <see cref="Arrangement.RegisterPlanner"/> plans for a
/// genre that names none (just above the default bass, up to MIDI 96), and the richness is the
/// middle of its 0-1 scale.
/// </summary>
public static class BackgroundConstraints
{
    public const int DefaultLowMidi = 60;
    public const int DefaultHighMidi = 96;
    public const float DefaultRichness = 0.5f;
}
