using Tortarix.Genre.Model;

namespace Tortarix.Generative.Groove;

/// <summary>
/// Maps section roles to suggested density values. Composers can use these as
/// per-section multipliers on GenerationContext.Density.
/// </summary>
public static class DensityEnvelope
{
    /// <summary>Suggested density multiplier for a given section role (0–1 scale).</summary>
    public static float ForSection(SectionRole role) => role switch
    {
        SectionRole.Intro => 0.35f,
        SectionRole.Verse => 0.55f,
        SectionRole.PreChorus => 0.7f,
        SectionRole.Chorus => 0.95f,
        SectionRole.Bridge => 0.6f,
        SectionRole.Breakdown => 0.8f,
        SectionRole.Drop => 1.0f,
        SectionRole.Outro => 0.25f,
        SectionRole.Transition => 0.4f,
        SectionRole.Interlude => 0.65f,
        _ => 0.6f,
    };
}
