using System.Collections.Immutable;

namespace Tortarix.Sequencer.Guitar.Templates;

/// <summary>
/// Maps each step's role to the <see cref="GuitarBassArticulation"/> it sounds with.
/// The wire body's <c>articu</c> byte is encoded at <see cref="HatmanChordStrum"/>
/// construction time as the maximum articulation across the strum's notes,
/// so a strum mixing normal chord-strokes with a rest-replacement mute
/// reads as "max articulation" in DAW inspectors.
/// </summary>
/// <remarks>
/// Lookup falls back to <see cref="Default"/> when the role is not in
/// <see cref="PerRole"/>, so any rhythm can fire on a single preset and
/// a more elaborate map can override only the roles where it matters.
/// </remarks>
public sealed record TechniqueMap(
    GuitarBassArticulation Default,
    ImmutableDictionary<StepRole, GuitarBassArticulation>? PerRole = null)
{
    /// <summary>Convenience: every role uses <see cref="GuitarBassArticulation.Sustain"/>.</summary>
    public static readonly TechniqueMap Open = new(GuitarBassArticulation.Sustain);

    /// <summary>Convenience: every stroke palm-muted.</summary>
    public static readonly TechniqueMap PalmMute = new(GuitarBassArticulation.PalmMute);

    /// <summary>Convenience: every stroke muted (e.g. tension-damped riff).</summary>
    public static readonly TechniqueMap Mute = new(GuitarBassArticulation.Muted);

    /// <summary>Convenience: hit-and-mute scratch articulation on every voice.</summary>
    public static readonly TechniqueMap Scratch = new(GuitarBassArticulation.Scratch);

    /// <summary>
    /// Returns the articulation for <paramref name="role"/>, falling back
    /// to <see cref="Default"/> when the role is not in <see cref="PerRole"/>.
    /// </summary>
    public GuitarBassArticulation Resolve(StepRole role)
        => PerRole is not null && PerRole.TryGetValue(role, out var a)
            ? a
            : Default;
}
