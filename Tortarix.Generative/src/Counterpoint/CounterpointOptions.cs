using System.Collections.Generic;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Counterpoint;

/// <summary>
/// Options for counterpoint (bass-line) generation.
/// </summary>
public sealed record CounterpointOptions
{
    /// <summary>Harmonic slots (chords) for the harmonic grid.</summary>
    public required IReadOnlyList<HarmonicSlot> HarmonicSlots { get; init; }

    /// <summary>Quarter-note beats per bass note; default 2 (half-note articulation).</summary>
    public int RhythmicDivisor { get; init; } = 2;

    /// <summary>Softmax temperature for variety vs. stability; default 0.1 (mostly greedy with some exploration).</summary>
    public float Temperature { get; init; } = 0.1f;

    /// <summary>
    /// The voice this line occupies — see <see cref="CounterpointVoice"/>. Defaults to
    /// <see cref="CounterpointVoice.Bass"/>.
    /// </summary>
    public CounterpointVoice Voice { get; init; } = CounterpointVoice.Bass;
}
