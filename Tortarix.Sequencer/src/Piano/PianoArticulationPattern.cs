namespace Tortarix.Sequencer.Piano;

/// <summary>
/// A piano-side articulation pattern: a <see cref="PianoFeel"/> (global level + articulation +
/// attack), an optional pedal condition, a timing mode, and an optional per-event line of
/// <see cref="PianoSectionEvent"/>s (timed pedal changes, string damping, sforzandos).
/// Immutable-init.
/// </summary>
public sealed class PianoArticulationPattern
{
    /// <summary>Registry key, e.g. "builtin.piano.pp.staccato".</summary>
    public string Id { get; init; } = "";

    /// <summary>Display name, e.g. "pp staccato".</summary>
    public string Name { get; init; } = "";

    /// <summary>The flat expression shape (level + articulation + attack).</summary>
    public PianoFeel Feel { get; init; } = new();

    /// <summary>How the articulation is timed.</summary>
    public TimingMode TimingMode { get; init; }

    /// <summary>
    /// The pedal condition this articulation applies while the section sounds.
    /// null means the section's own pedal applies unchanged.
    /// </summary>
    public PianoPedal? Pedal { get; init; }

    /// <summary>
    /// The per-event articulation line, ordered by offset. Empty = flat articulation.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<PianoSectionEvent> Events { get; init; } =
        System.Array.Empty<PianoSectionEvent>();
}
