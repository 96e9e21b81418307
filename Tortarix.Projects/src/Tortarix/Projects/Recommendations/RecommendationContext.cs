using System.Collections.Generic;
using Tortarix.Genre.Model;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Projects.Recommendations;

/// <summary>
/// Captures the sequencer state needed by the recommendation pipeline. The
/// context is immutable so consumers can build it from the current cursor or
/// hypothetical edit state without hidden mutation of the recommendation inputs.
/// </summary>
public sealed record RecommendationContext
{
    /// <summary>
    /// Gets the current song key.
    /// </summary>
    public required MusicalKey Key { get; init; }

    /// <summary>
    /// Gets the track being edited.
    /// </summary>
    public required Track Track { get; init; }

    /// <summary>
    /// Gets the primary pattern for the track.
    /// </summary>
    public ITrackPattern? PrimaryPattern { get; init; }

    /// <summary>
    /// Gets the pattern currently being edited, when edit recommendations are
    /// requested independently from advisor patterns.
    /// </summary>
    public ITrackPattern? TrackPattern { get; init; }

    /// <summary>
    /// Gets the previous note in the edited pattern, or <see langword="null"/>
    /// when the pattern has no melody context.
    /// </summary>
    public PitchClass? LastNote { get; init; }

    /// <summary>
    /// Gets the previous chord in the edited pattern, or <see langword="null"/>
    /// when the pattern has no chord context.
    /// </summary>
    public Chord? LastChord { get; init; }

    /// <summary>
    /// Gets the anchor note used by chord recommenders.
    /// </summary>
    public PitchClass? AnchorNote { get; init; }

    /// <summary>
    /// Gets the anchor chord used by melody and bass recommenders.
    /// </summary>
    public Chord? AnchorChord { get; init; }

    /// <summary>
    /// Gets the genre profile supplying chord transitions and complexity.
    /// </summary>
    public GenreProfile? Genre { get; init; }

    /// <summary>
    /// Gets the active song section.
    /// </summary>
    public SectionRole Role { get; init; }

    /// <summary>
    /// Gets the target tick for point-in-time recommendations.
    /// </summary>
    public long? CursorTick { get; init; }

    /// <summary>
    /// Gets the current harmonic progression. Chord-horizon melody and chord
    /// recommendations require both this value and <see cref="CursorTick"/>.
    /// </summary>
    public IReadOnlyList<HarmonicSlot>? HarmonicProgression { get; init; }

    /// <summary>
    /// Gets the chord-complexity table used by chord recommendations.
    /// </summary>
    public ChordComplexity? ChordComplexity { get; init; }

    /// <summary>
    /// Gets the chord-transition graph used by chord recommendations.
    /// </summary>
    public ChordTransitionTable? ChordTransitions { get; init; }

    /// <summary>
    /// Gets the compiled melody ratings, or <see langword="null"/> when none
    /// were supplied.
    /// </summary>
    public MelodyRatingTable? MelodyRatingTable { get; init; }
}
