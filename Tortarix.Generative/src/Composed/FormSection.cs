using Tortarix.Genre.Model;

namespace Tortarix.Generative.Composed;

/// <summary>
/// Ein Form-Eintrag von
/// <see cref="ComposedOptions.Form"/>. Sagt, welche Section-Rolle (Verse
/// vs. Chorus etc.) über wie viele Takte läuft.
/// </summary>
public sealed record FormSection
{
    /// <summary>Section-Rolle des Eintrags (z. B. Verse, Chorus).</summary>
    public required SectionRole Role { get; init; }

    /// <summary>Anzahl Takte für diesen Eintrag.</summary>
    public required int Bars { get; init; }

    /// <summary>
    /// Per-Section-Override auf <see cref="ComposedOptions.PeakPosition"/>.
    /// </summary>
    public float? PeakPositionOverride { get; init; }

    /// <summary>
    /// Per-Section-Override auf <see cref="ComposedOptions.PeakHeight"/>.
    /// </summary>
    public float? PeakHeightOverride { get; init; }

    /// <summary>
    /// Per-Section-Override des Bogen-Typs — z. B. Intro nur niedrig,
    /// Climax scharf. Wird von
    /// <see cref="Variation.ContourSelector.For(ContourShape, ContourContext)"/>
    /// aufgegriffen via
    /// <see cref="Variation.ContourContext.SectionOverride"/>.
    /// </summary>
    public ContourShape? ContourOverride { get; init; }
}
