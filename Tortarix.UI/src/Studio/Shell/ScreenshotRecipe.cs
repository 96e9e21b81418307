using System.Collections.Generic;
using System.Linq;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Studio.Shell;

/// <summary>
/// One documentation shot: which workspace to land on, and — where that workspace has a message to
/// tell — which track to show it with.
///
/// These live in code rather than behind a flag on the binary, because the whole value of a recipe is
/// that its name keeps meaning the same picture. A shot that quietly stops matching what it claims to
/// show is worse than no shot, so each recipe is checked against the project it needs before anything
/// is captured, and a missing track fails the capture instead of redirecting it.
///
/// Docs reference these by name, so renaming one is a documentation change, not a refactor.
/// </summary>
internal sealed record ScreenshotRecipe(
    string Name,
    int WorkspaceTab,
    TrackType? Track,
    string Shows,
    ArrangementMode? ArrangementView = null)
{
    /// <summary>Every shot, in the order the docs present them.</summary>
    public static readonly IReadOnlyList<ScreenshotRecipe> All =
    [
        new("arrangement-sections", Arrangement, null,
            "The song laid out in sections, across every track", ArrangementMode.Sections),
        new("arrangement-freeform", Arrangement, null,
            "The same song as clips on a continuous timeline", ArrangementMode.FreeForm),
        new("mixer", Mix, null, "The mixing surface with every channel"),
        new("generate", Generate, null, "The generate page, every arrangement layer at once"),
        new("editor-melodic", Editors, TrackType.Melodic, "The piano roll with a melody"),
        new("editor-drums", Editors, TrackType.Drums, "The drum grid with a beat"),
        new("editor-guitar", Editors, TrackType.Guitar, "The guitar page: chord strip, pattern and fretboard"),
        new("editor-strings", Editors, TrackType.BowedStrings, "The string editor with its bowing controls"),
        new("editor-wind", Editors, TrackType.Wind, "The wind editor with its phrases and articulation strip")
    ];

    /// <summary>
    /// Names are matched case-insensitively, so "Mixer" finds "mixer".
    /// </summary>
    public static ScreenshotRecipe? Find(string name)
        => All.FirstOrDefault(r => r.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Used in the unknown-shot error to list every valid name, in docs order.
    /// </summary>
    public static string Names => string.Join(", ", All.Select(r => r.Name));

    /// <summary>
    /// Tab order in <see cref="MainWindow"/>'s <c>WorkspaceTabs</c>. Kept literal: a shot's whole
    /// point is that its name keeps meaning the same picture, and deriving this from the window would
    /// need the window to exist before the recipes parse.
    /// </summary>
    private const int Editors = 0, Arrangement = 1, Mix = 2, Generate = 3;
}
