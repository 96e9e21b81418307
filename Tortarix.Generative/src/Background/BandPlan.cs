using System.Collections.Immutable;

namespace Tortarix.Generative.Background;

/// <summary>
/// One register band allotted to the background layer, with its chord-tone roles
/// ordered most-important-first. Under thick density the plan is trimmed from the
/// END of that order, so a crowded band keeps what carries the harmony and drops
/// the extensions.
/// </summary>
public sealed record BandPlan(RegisterBand Band, ImmutableArray<ChordToneRole> Roles);
