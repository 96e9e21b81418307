namespace Tortarix.Generative.Grading;

/// <summary>
/// Top-level grading result for a section: per-note grades, phrase
/// segmentation, and findings.
/// </summary>
/// <param name="Notes">One grade per note, parallel to the section's note list.</param>
/// <param name="Phrases">The phrase segmentation, covering the whole section.</param>
/// <param name="Findings">Findings (note and phrase) for the whole section.</param>
/// <param name="HarmonicAveragingEligible">Whether the section had chords and a key to grade against; when false, harmonic grading was skipped.</param>
public sealed record SectionGrade(
    IReadOnlyList<NoteGrade> Notes,
    IReadOnlyList<PhraseRange> Phrases,
    IReadOnlyList<PhraseFinding> Findings,
    bool HarmonicAveragingEligible);
