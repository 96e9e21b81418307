using Tortarix.Generative.Arrangement;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Generated;

/// <summary>
/// Everything a recipe may draw on — a read-only view of one track, plus where
/// it may play and how reproducible it must be.
/// </summary>
public sealed record GeneratedTrackContext
{
    /// <summary>
    /// Read-only input; recipes derive new notes from it rather than changing it.
    /// </summary>
    public required IReadOnlyList<NoteEvent> MasterNotes { get; init; }

    public required long LengthTicks { get; init; }

    public MusicalKey? Key { get; init; }

    /// <summary>Harmonic changes, so a recipe can follow the chords rather than one source's notes.</summary>
    public IReadOnlyList<HarmonicSlot> Chords { get; init; } = Array.Empty<HarmonicSlot>();

    /// <summary>
    /// The layer analysis, so a recipe can read the register and density of what is
    /// actually playing. Absent when the caller has nothing to offer.
    /// </summary>
    public LayerContext Layers { get; init; } = LayerContext.Empty;

    /// <summary>
    /// Defaults to zero and HighMidi to 127, so an unset range spans the whole MIDI pitch span.
    /// </summary>
    public int LowMidi { get; init; }

    public int HighMidi { get; init; } = 127;

    /// <summary>
    /// Same seed and inputs should give the same output, which is what makes a generated track
    /// reproducible.
    /// </summary>
    public int Seed { get; init; }
}
