using System.Collections.Immutable;

namespace Tortarix.Sequencer.Guitar.Templates;

/// <summary>
/// A reusable rhythmic scaffolding for guitar/bass strumming. Describes
/// *when* notes fire and *what role* each step plays; no chord pitch,
/// no string voicing, no articulation. The same skeleton can be combined
/// with multiple <see cref="VoicingProfile"/>,
/// <see cref="TechniqueMap"/>, and <see cref="VelocityEnvelope"/> instances
/// to produce different strum textures over the same rhythmic feel.
/// </summary>
/// <remarks>
/// <see cref="Meter"/> is 1 (one bar per skeleton) or 2 (two
/// bars, with steps in bar 1 indexed <see cref="StepsPerBar"/> higher).
/// </remarks>
public sealed record RhythmSkeleton(
    string Id,
    string Name,
    int Meter,
    int StepsPerBar,
    ImmutableArray<SkeletonStep> Steps)
{
    /// <summary>
    /// Null when omitted; unlike Id, it still takes part in record equality and hashing.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Left unset it takes the enum's zero value, the same default as VoicingProfile.Category.
    /// </summary>
    public StrumCategory Category { get; init; }
}
