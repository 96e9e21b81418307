using Tortarix.Sequencer.Drums;

namespace Tortarix.Sequencer.Model;

/// <summary>
/// Provenance metadata attached to a Track. Captured at import / normalization time so that
/// structural transforms (outline, single-string, mono-melodic) can preserve per-track identity
/// without re-derivation heuristics at runtime.
///
/// Invariants on a normalized Project (enforced by AppServices.CheckProject):
/// - For every <see cref="TrackType.Generated"/> track there exists a <c>Track</c> with
///   <see cref="Track.Id"/> equal to <see cref="LayerDerivation.SourceTrackId"/> and
///   <see cref="Track.Type"/> == <see cref="TrackType.Guitar"/>.
/// - For every <see cref="TrackType.Drums"/> track, <see cref="DrumPieceDerivation.SourceTrackId"/>
///   names a drum track that provides the kit configuration.
/// </summary>
public abstract record TrackDerivation;

/// <summary>
/// Layered/derived guitar overlay of another guitar track. Used for octave-up overlays,
/// generated comp tracks, and similar transforms. The <see cref="SemitoneOffset"/> is the
/// display-only transpose offset used by the GUI; renderable events live in the track's
/// PatternPlacement.
/// </summary>
public sealed record LayerDerivation(string SourceTrackId, int SemitoneOffset) : TrackDerivation;

/// <summary>
/// A drum track that contains hits for a contiguous, non-overlapping subset of the same GM kit
/// (a bucket). At least two piece tracks exist per drum part. The shared kit set is on every
/// bucket track; ownership of hit positions is partitioned by <see cref="Role"/> across them
/// (disjoint and collectively exhaustive).
/// </summary>
public sealed record DrumPieceDerivation(string SourceTrackId, DrumVoiceRole Role) : TrackDerivation;
