using Tortarix.Generative.Background;
using Tortarix.Generative.Composed;
using Tortarix.Genre.Model;

namespace Tortarix.Generative.Arrangement;

/// <summary>
/// The plan for one section of an arrangement — everything a section is, decided
/// before a note of it is written.
///
/// A verse builds, a chorus answers, and when two sections sit side by side they
/// have to differ. That contrast is what this plan carries: tension, density,
/// harmonic richness, register and contour, and the dimension on which the
/// section departs from the one before it.
/// </summary>
public sealed record SectionPlan
{
    /// <summary>The section's structural role — intro, verse, chorus, bridge…</summary>
    public required SectionRole Role { get; init; }

    /// <summary>How many bars the section lasts.</summary>
    public required int Bars { get; init; }

    /// <summary>
    /// How stable or driven the harmony is, 0..1. Low is tonic pedal and little
    /// motion; high is functional movement around the circle.
    /// </summary>
    public required float Tension { get; init; }

    /// <summary>How much of the section's time carries notes, 0..1.</summary>
    public required float Density { get; init; }

    /// <summary>
    /// How non-chord-toned the harmony gets, 0..1.
    /// </summary>
    public required float HarmonicRichness { get; init; }

    /// <summary>The band this section lives in.</summary>
    public required RegisterBand DirectionRegister { get; init; }

    /// <summary>
    /// The shape this section's own phrases lean towards.
    /// </summary>
    public required ContourShape Contour { get; init; }

    /// <summary>
    /// How this section departs from the one before it, or
    /// <see cref="ContrastDimension.None"/> where nothing forces a contrast.
    /// </summary>
    public required ContrastDimension ContrastsPrevOn { get; init; }
}

/// <summary>How one section differs from the one before it.</summary>
public enum ContrastDimension
{
    /// <summary>
    /// None means nothing forces a contrast, not that the sections are identical.
    /// </summary>
    None,
    Register,
    Density,
    Harmony,
    Texture,
}
