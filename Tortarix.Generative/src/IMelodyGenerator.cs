using Tortarix.Sequencer.Model;

namespace Tortarix.Generative;

/// <summary>
/// Creates note events using creative generation techniques.
/// </summary>
public interface IMelodyGenerator
{
    /// <summary>
    /// Generates one or more note events for the provided context.
    /// </summary>
    /// <param name="context">The shared melody generation context.</param>
    /// <param name="random">The random number generator.</param>
    /// <returns>The generated note events.</returns>
    IReadOnlyList<NoteEvent> Generate(GenerationContext context, Random random);
}
