using System.Collections.Immutable;
using Tortarix.Generative.Grading;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Harmony.Melody;

namespace Tortarix.UI.Instruments.Piano;

/// <summary>
/// Immutable per-frame data for drawing the melody overlay on the piano roll.
/// </summary>
public readonly struct OverlayRenderData
{
    /// <summary>
    /// Null when no chord progression is available for the overlay.
    /// </summary>
    public IReadOnlyList<HarmonicSlot>? ChordProgression { get; init; }

    public Tortarix.Theory.Scales.Scale? Scale { get; init; }

    public int HintOctave { get; init; }

    /// <summary>
    /// Set to -1 by Empty so that the absence of a previous note is distinguishable from MIDI note
    /// 0.
    /// </summary>
    public int LastMidiNote { get; init; }

    public int MaxLeapSemitones { get; init; }

    public bool ShowMelodyTint { get; init; }

    public bool ShowDensityRange { get; init; }

    /// <summary>
    /// As a struct field, default leaves this uninitialized, so callers should check IsDefault
    /// before enumerating.
    /// </summary>
    public ImmutableArray<string> PhraseRoles { get; init; }

    public long PhraseLengthTicks { get; init; }

    /// <summary>
    /// Like PhraseRoles, Empty leaves this as a default ImmutableArray, which is not the same as an
    /// empty one.
    /// </summary>
    public ImmutableArray<MelodyCandidate> Candidates { get; init; }

    public MelodyCandidate? HoveredCandidate { get; init; }

    public SectionGrade? Grade { get; init; }

    public NoteEvent? GradeHoverNote { get; init; }

    public string? GradeHoverText { get; init; }

    /// <summary>
    /// Empty overlay data with no last MIDI note (-1).
    /// </summary>
    public static OverlayRenderData Empty => new OverlayRenderData { LastMidiNote = -1 };
}
