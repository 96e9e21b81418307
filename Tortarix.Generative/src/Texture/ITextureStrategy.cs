using Tortarix.Generative.Generated;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Texture;

/// <summary>
/// Builds the note events one texture layer contributes to a generated track. A
/// <i>strategy</i>, not a recipe: it builds the material and leaves placement to
/// whoever owns the song.
/// </summary>
public interface ITextureStrategy
{
    /// <summary>
    /// Returns material only. Placement in the song is left to the caller, so the events should not
    /// assume a final position.
    /// </summary>
    IReadOnlyList<NoteEvent> Build(GeneratedTrackContext context);
}
