using Tortarix.UI.Instruments.Contour;
using Tortarix.UI.Instruments.Piano;
using Tortarix.UI.Instruments.Shared.ComposeTools;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// Joins the contour pane to the active melodic editor: the pane generates into that editor, and
/// while the pane is open its overlay sits on the editor's note grid (where the contour is drawn)
/// spanning the pitch band the editor shows. The pane's Apply and Cancel close it.
/// </summary>
internal sealed class ContourCoordinator
{
    private readonly ContourEditorPanel _panel;
    private readonly GeneratorPanel _generator;
    private NoteGrid? _grid;

    public ContourCoordinator(PianoEditor piano, ContourEditorPanel panel, GeneratorPanel generator)
    {
        _panel = panel;
        _generator = generator;
        panel.ActiveEditor = piano;
        panel.CloseRequested += ClosePane;
        generator.PaneChanged += _ => Place();
    }

    public void OnEditorActivated(IMelodicEditor? editor)
    {
        _panel.ActiveEditor = editor;
        Place();
    }

    /// <summary>The overlay goes on the active editor's grid while the contour pane is open, and comes off otherwise.</summary>
    private void Place()
    {
        var editor = _panel.ActiveEditor;
        var grid = _generator.VM.ActivePane == ComposePane.Contour ? (editor as MelodicEditorBase)?.Grid.NoteGrid : null;
        if (!ReferenceEquals(grid, _grid) && _grid is not null)
        {
            _grid.Contour = null;
            _grid.InvalidateVisual();
        }
        _grid = grid;
        if (grid is null || editor is null) return;

        var (low, high) = editor.GenerationMidiRange;
        _panel.Overlay.LowMidi = low;
        _panel.Overlay.HighMidi = high;
        grid.Contour = _panel.Overlay;
        grid.InvalidateVisual();
    }

    /// <summary>The generator panel closes an open contour pane when it loses it; the pane is then handed back for the next open.</summary>
    private void ClosePane()
    {
        _generator.SetContourPane(null);
        _generator.SetContourPane(_panel);
    }
}
