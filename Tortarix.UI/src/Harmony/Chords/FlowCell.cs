using Tortarix.Theory.Harmonies;

namespace Tortarix.UI.Harmony.Chords;

/// <summary>One renderable cell in a chord harmony flow.</summary>
internal struct FlowCell
{
    /// <summary>
    /// Null on cells that carry no chord, such as empty or toggle cells.
    /// </summary>
    public Chord? Chord;
    public string Label;
    public string SubLabel;
    /// <summary>
    /// Null when the cell has no suggestion grade to show.
    /// </summary>
    public SuggestionRating? Rating;
    /// <summary>
    /// A toggle cell and an empty cell render differently from a chord cell.
    /// </summary>
    public bool IsToggle;
    public bool IsEmpty;
}
