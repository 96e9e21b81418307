namespace Tortarix.Generative.Composed;

/// <summary>
/// Functional harmonic roles used to plan a phrase's bass path.
/// </summary>
public enum HarmonicRole
{
    /// <summary>
    /// Names are kept abbreviated as the planner uses them.
    /// </summary>
    T,
    PreD,
    S,
    D,
    TSubst
}
