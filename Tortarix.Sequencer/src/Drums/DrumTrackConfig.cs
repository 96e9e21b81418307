using Tortarix.Sequencer.Model;
namespace Tortarix.Sequencer.Drums;

/// <summary>
/// Equality is by value across role, note and name. Pattern code matches voices by Role alone.
/// </summary>
public sealed record DrumVoice(DrumVoiceRole Role, int MidiNote, string? CustomName = null)
{
    /// <summary>Lane label shown in the drum step (user rename wins).</summary>
    public string DisplayName => CustomName ?? Role.ToString();
}

public sealed class DrumTrackConfig : ITrackConfig
{
    /// <summary>Shuffle depth for this track's lane.</summary>
    public float SwingRatio { get; set; }

    /// <summary>
    /// Editable drum kit: which drums (roles + playing notes) this drum track has.
    /// Empty until the user configures it.
    /// </summary>
    public List<DrumVoice> Voices { get; } = [];

    /// <summary>Tune/length per voice role (0..1).</summary>
    public Dictionary<DrumVoiceRole, DrumVoiceMacros> Macros { get; } = [];

    /// <summary>Per-voice lane timing.</summary>
    public Dictionary<DrumVoiceRole, DrumLaneTiming> LaneTiming { get; } = [];
}
