namespace Tortarix.Projects.Serialization.TrackSections.Data;

/// <summary>Serialized form of <see cref="DrumAccentSection"/>.</summary>
/// <param name="Name">Display name.</param>
/// <param name="PlayEveryNBars">Bar interval at which the accent plays.</param>
/// <param name="Pattern">The nested drum section.</param>
internal record DrumAccentSectionDto(string Name, int PlayEveryNBars, DrumsSectionData Pattern);

/// <summary>Serialized form of <see cref="DrumCondition"/>.</summary>
/// <param name="Voice">Voice row.</param>
/// <param name="Step">Step.</param>
/// <param name="Kind">Condition kind name (<see cref="DrumConditionKind"/>).</param>
/// <param name="Invert">True to flip the condition.</param>
/// <param name="Nth">N for <see cref="DrumConditionKind.NthLinked"/>.</param>
/// <param name="Of">K for <see cref="DrumConditionKind.NthLinked"/>.</param>
/// <param name="Link">Link index for <see cref="DrumConditionKind.NthLinked"/>.</param>
internal record DrumConditionDto(
    int Voice,
    int Step,
    string Kind,
    bool Invert,
    byte Nth,
    byte Of,
    byte Link = 0);
