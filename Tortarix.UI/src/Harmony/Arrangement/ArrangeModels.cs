using System.Collections.Immutable;
using Tortarix.Generative.Composed;
using Tortarix.Generative.Groove;
using Tortarix.Projects;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Harmony.Arrangement;

/// <summary>
/// Which saved track fills each <see cref="ArrangeLayer"/> for a composed
/// arrangement. This is the one choice the user makes up front; every later
/// step reads it.
/// </summary>
internal sealed record ArrangeSelection(
    string? MelodyTrackId,
    string? BassTrackId,
    string? GrooveTrackId,
    string? BackgroundTrackId)
{
    /// <summary>The track assigned to <paramref name="layer"/>, or <see
    /// langword="null"/> if the user left it empty or skipped it.</summary>
    public string? TrackFor(ArrangeLayer layer) => layer switch
    {
        ArrangeLayer.Melody => MelodyTrackId,
        ArrangeLayer.Bass => BassTrackId,
        ArrangeLayer.Groove => GrooveTrackId,
        ArrangeLayer.Background => BackgroundTrackId,
        _ => null,
    };
}

/// <summary>
/// One per layer, for the *whole* arrangement — not per-part: a track's feel
/// is a choice about that track, not about a verse vs a chorus.
/// </summary>
internal sealed record ArrangeOptions
{
    /// <summary>
    /// Melody freedom within the chord — the <see cref="Levels.Melody"/>
    /// anchor (<c>0.0</c>–<c>1.0</c>, default <c>0.7</c>).
    /// </summary>
    public float MelodyFreedom { get; init; } = Levels.Melody;

    /// <summary>Melody rise/fall shape; <c>null</c> keeps the profile's.</summary>
    public ContourShape? MelodyContour { get; init; }

    /// <summary>Melody range as a fraction of an octave; <c>null</c> keeps
    /// the profile's.</summary>
    public float? MelodyPeak { get; init; }

    /// <summary>The melody's motif length in notes (<c>4</c>/<c>8</c>/<c>16</c>);
    /// <c>null</c> keeps the profile's.</summary>
    public int? MelodyMotifNotes { get; init; }

    /// <summary>Which voice the bass layer plays (bass, arpeggio or chord stab).</summary>
    public MelodicGrooveVoice BassVoice { get; init; } = MelodicGrooveVoice.Bass;

    /// <summary>Bass onset rate — the <see cref="Levels.Bass"/> anchor
    /// (<c>0.0</c>–<c>1.0</c>, default <c>1.0</c>).</summary>
    public float BassDensity { get; init; } = Levels.Bass;

    /// <summary>Exact bass onsets per 4/4 bar; <c>null</c> follows density.</summary>
    public int? BassOnsetsPerBar { get; init; }

    /// <summary>How tight the bass sits under the kick; <c>null</c> keeps the profile's.</summary>
    public float? BassKickLock { get; init; }

    /// <summary>Pull the bass toward the chord root; <c>null</c> keeps the profile's.</summary>
    public float? BassRootLock { get; init; }

    /// <summary>Chord-comping rate — the <see cref="Levels.Groove"/> anchor
    /// (<c>0.0</c>–<c>1.0</c>, default <c>1.0</c>).</summary>
    public float GrooveDensity { get; init; } = Levels.Groove;

    /// <summary>Comping swing; <c>null</c> keeps the profile's.</summary>
    public float? GrooveSwing { get; init; }

    /// <summary>Whether the comping plays its end-of-loop pickup (default on).</summary>
    public bool GrooveFill { get; init; } = true;

    /// <summary>Timing/velocity humanization; <c>null</c> keeps the
    /// profile's.</summary>
    public float? Humanize { get; init; }

    /// <summary>Background pad richness — the <see cref="Levels.Background"/>
    /// anchor (<c>0.0</c>–<c>1.0</c>, default <c>0.6</c>).</summary>
    public float BackgroundRichness { get; init; } = Levels.Background;

    /// <summary>Chord-tone extensions (7ths, sus, add9, 9); <c>null</c> keeps
    /// the profile's.</summary>
    public float? BackgroundExtensions { get; init; }

    /// <summary>Whether sustained pedal tones are played (default on).</summary>
    public bool BackgroundPedalTones { get; init; } = true;

    /// <summary>Whether a key-center drone sounds under the chords (default
    /// on).</summary>
    public bool BackgroundModalDrone { get; init; } = true;
}

/// <summary>
/// One arrangement layer's current staged state: which saved track feeds it
/// (<see langword="null"/> if removed), the track's source pattern, and the
/// exact fixed notes currently staged for preview. Pairs <see cref="TrackId"/>
/// with the notes it would resolve to, so a caller can act on either — e.g.
/// highlight a layer's source track — without re-deriving one from the
/// other. Never mutated; every change replaces the record.
/// </summary>
internal sealed record StagedLayer(ArrangeLayer Layer, string? TrackId, ITrackPattern Data)
{
    /// <summary>The layer's current fixed notes.</summary>
    public IReadOnlyList<NoteEvent> Notes => Data switch
    {
        Pattern pattern => pattern.Events,
        DrumPattern drums => drums.ToNoteEvents().ToList(),
        _ => Array.Empty<NoteEvent>(),
    };
}

/// <summary>
/// The whole in-progress arrangement: one <see cref="StagedLayer"/> per
/// <see cref="ArrangeLayer"/> that has a track assigned. Immutable — every
/// change replaces the whole record.
/// </summary>
internal sealed record ArrangeDraft(ImmutableDictionary<ArrangeLayer, StagedLayer> Layers)
{
    /// <summary>No layers yet.</summary>
    public static readonly ArrangeDraft Empty = new(ImmutableDictionary<ArrangeLayer, StagedLayer>.Empty);

    /// <summary>The staged state of <paramref name="layer"/>, or <see
    /// langword="null"/> if none is assigned.</summary>
    public StagedLayer? this[ArrangeLayer layer]
        => Layers.TryGetValue(layer, out var stagedLayer) ? stagedLayer : null;
}
