namespace Tortarix.Generative.Rules;

/// <summary>
/// Scores melody candidates before one is selected.
/// </summary>
public interface IMelodyRule
{
    /// <summary>
    /// A unique name identifying the rule.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Scores a generated candidate note.
    /// </summary>
    /// <param name="candidate">The note candidate being considered.</param>
    /// <param name="state">The shared melody state.</param>
    /// <returns>A score where higher values are preferred.</returns>
    float Score(NoteCandidate candidate, MelodyState state);
}
