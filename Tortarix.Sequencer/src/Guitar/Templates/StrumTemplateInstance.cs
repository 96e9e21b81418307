namespace Tortarix.Sequencer.Guitar.Templates;

/// <summary>
/// Identifiers from a <see cref="StrumTemplateLibrary"/> naming the
/// components that compose a single L2 guitar/bass strum template.
/// Designed as a literal spec value so future voice-assignment-file XML
/// can carry these IDs verbatim, and the CLI can resolve them at parse
/// time against the registered catalog.
/// </summary>
public sealed record StrumTemplateInstance(
    string RhythmId,
    string VoicingId,
    TechniqueMap Technique,
    string VelocityId);
