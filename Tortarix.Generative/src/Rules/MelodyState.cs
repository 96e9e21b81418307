namespace Tortarix.Generative.Rules;

using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

/// <summary>
/// Mutable state available during melody construction. Rules read this
/// to make context-aware decisions.
/// </summary>
public sealed class MelodyState
{
    /// <summary>Notes already placed in the melody (in order).</summary>
    public IReadOnlyList<Note> GeneratedNotes { get; init; } = Array.Empty<Note>();

    /// <summary>Most recent note placed, or null if this is the first note.</summary>
    public Note? PreviousNote { get; init; }

    /// <summary>Scale degree of <see cref="PreviousNote"/>, or null if no previous note.</summary>
    public int? PreviousScaleDegree { get; init; }

    /// <summary>Signed semitone distance between the last two notes, null if fewer than 2.</summary>
    public int? LeapSemitones { get; init; }

    /// <summary>Tick offset where the next note will start.</summary>
    public long CurrentTick { get; init; }

    /// <summary>Chord at the current tick, or null if no progression is specified.</summary>
    public Chord? CurrentChord { get; init; }

    /// <summary>Active scale.</summary>
    public Scale Scale { get; init; } = default!;

    /// <summary>Consecutive repetitions of the same pitch so far.</summary>
    public int ConsecutiveRepeats { get; init; }

    /// <summary>Total length of the generation in ticks.</summary>
    public long LengthTicks { get; init; }

    /// <summary>Contour label (e.g. "arch", "descending"), or null.</summary>
    public string? Contour { get; init; }
}
