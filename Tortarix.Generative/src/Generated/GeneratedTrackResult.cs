using System.Collections.Generic;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Generated;

/// <summary>
/// What a generated-track recipe computed — the result of running a recipe against a context.
/// </summary>
/// <param name="Notes">The generated segment, with ticks relative to the generated track's own origin.</param>
/// <param name="Muted">Whether the segment is too sparse / too monotonous to be worth keeping; a
/// muted track is excluded from the mix automatically.</param>
public sealed record GeneratedTrackResult(IReadOnlyList<NoteEvent> Notes, bool Muted)
{
    /// <summary>An empty, non-muted result — returned by a recipe with nothing interesting to add.</summary>
    public static readonly GeneratedTrackResult Empty = new(System.Array.Empty<NoteEvent>(), Muted: false);

    /// <summary>A non-muted result carrying the given <paramref name="notes"/>.</summary>
    public static GeneratedTrackResult Of(IReadOnlyList<NoteEvent> notes) => new(notes, false);
}
