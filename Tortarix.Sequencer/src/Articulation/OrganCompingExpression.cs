namespace Tortarix.Sequencer.Articulation;

/// <summary>
/// Optional per-section dynamics applied on top of pattern steps. A Crawl or Swell
/// curve gives a "breathing" accompaniment sound.
/// </summary>
public sealed class OrganCompingExpression
{
    /// <summary>Velocity at section start, expressed as a dynamic band. Defaults to MF when null.</summary>
    public DynamicLevel? Start { get; init; }

    /// <summary>Velocity at section end. Defaults to MF when null.</summary>
    public DynamicLevel? End { get; init; }

    /// <summary>
    /// How to transition from <see cref="Start"/> to <see cref="End"/>.
    /// Crawl changes slowly at first and faster toward the end; Swell changes quickly
    /// at first and levels off. Any other curve interpolates linearly.
    /// </summary>
    public DynamicCurve Curve { get; init; }
}
