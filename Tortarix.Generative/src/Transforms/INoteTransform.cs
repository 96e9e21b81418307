using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Transforms;

/// <summary>
/// A non-destructive transformation over a collection of note events.
/// </summary>
public interface INoteTransform
{
    /// <summary>
    /// Applies the transform and returns a new list.
    /// </summary>
    /// <param name="notes">The source note collection.</param>
    /// <param name="context">Transform parameters.</param>
    /// <returns>The transformed note collection.</returns>
    IReadOnlyList<NoteEvent> Apply(
        IReadOnlyList<NoteEvent> notes,
        TransformContext context);
}
