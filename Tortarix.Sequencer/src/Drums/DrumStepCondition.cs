namespace Tortarix.Sequencer.Drums;

/// <summary>
/// Trig condition of one drum grid step: a play rule evaluated against a
/// per-bar counter, optionally inverted, optionally linked to other steps
/// through <see cref="DrumStepCondition.Link"/>.
/// </summary>
public readonly record struct DrumStepCondition(
    DrumStepConditionKind Kind,
    bool Invert = false,
    byte Nth = 1,
    byte Of = 1,
    byte Link = 0)
{
    /// <summary>
    /// Link 0 means unlinked, so real links use 1..MaxLink.
    /// </summary>
    public const byte NoLink = 0;
    public const byte MaxLink = 4;

    /// <summary>
    /// The default-valued struct: kind at its default with no inversion, Nth/Of 1 and no link.
    /// </summary>
    public static readonly DrumStepCondition Always = new();

    public bool HasRule => Kind != DrumStepConditionKind.Always;
    public bool IsLinked => Link != NoLink;
    /// <summary>
    /// A condition counts as set when it has a rule, a link or both. Inversion alone does not make
    /// it set.
    /// </summary>
    public bool IsSet => HasRule || IsLinked;
}
