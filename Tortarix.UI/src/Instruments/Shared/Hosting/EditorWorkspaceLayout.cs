using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// The structural chrome around the hosted editor: the compose-assist column on the right, the
/// sound-design drawer at the bottom and the editor filling the rest.
/// </summary>
internal sealed class EditorWorkspaceLayout
{
    private readonly Border _editorFrame;

    public EditorWorkspaceLayout(Control theoryHost, SoundDesignDrawer drawer)
    {
        EditorContent = new ContentControl();
        _editorFrame = new Border { Child = EditorContent };
        DockPanel.SetDock(theoryHost, Dock.Right);
        DockPanel.SetDock(drawer, Dock.Bottom);
        Root = new DockPanel { Children = { theoryHost, drawer, _editorFrame } };
    }

    public Control Root { get; }

    /// <summary>The slot the active editor sits in.</summary>
    public ContentControl EditorContent { get; }

    /// <summary>
    /// The drum and guitar editors draw no frame of their own (their lanes are cards on the
    /// surface), so the workspace gives them a padded surface; the note grids run edge to edge.
    /// </summary>
    public void ApplyChrome(bool chrome)
    {
        _editorFrame.Padding = chrome ? new Thickness(8) : default;
        _editorFrame.Background = chrome ? KiwiStyle.MakeBrush(KiwiPalette.Mantle) : Brushes.Transparent;
    }
}
