using Avalonia.Controls;

namespace Tortarix.UI.Instruments.Shared.ComposeTools;

/// <summary>
/// Which compose pane is raised over a track — from the ≡ button. Hosted on the
/// melody track of every family (Chords, Contours, Melody, Notes, Guitar,
/// Synths), the pane editing whatever the track plays. One pane raised at a
/// time, closed on Esc.
/// </summary>
internal enum ComposePane { None, Boilerplate, Resume, Improve, Contour }

/// <summary>One compose pane — glass the family raises over its compose row.</summary>
internal interface IComposeTool
{
    /// <summary>
    /// Builds the pane's control tree each time it is called, so the caller owns the result.
    /// </summary>
    Control Build();
}

/// <summary>
/// The three compose panes of a type whose passage is composed in
/// REGENS — the TIME PLAYER types, Contours and Chords, whose
/// WholeSongEditor builds each pane on its own view-model. A family
/// calls these one at a time, when its own pane opens, and hands
/// each straight to its own footer — so only one pane's tool tree
/// ever exists.
/// </summary>
internal interface IComposePanes
{
    /// <summary>
    /// Each call builds a fresh tree. Call one only when its pane opens, so just one pane exists at
    /// a time.
    /// </summary>
    Control BuildBoilerplate();
    Control BuildResume();
    Control BuildImprove();
}
