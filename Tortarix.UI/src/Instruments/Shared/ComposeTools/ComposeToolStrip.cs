using Avalonia.Controls;
using Avalonia.Layout;

namespace Tortarix.UI.Instruments.Shared.ComposeTools;

/// <summary>
/// An editor's own compose tools, side by side in the generator panel's peer row: each tool adds
/// the control it builds.
/// </summary>
internal sealed class ComposeToolStrip : StackPanel
{
    public ComposeToolStrip()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 2;
        VerticalAlignment = VerticalAlignment.Stretch;
    }

    public void AddTool(IComposeTool tool) => Children.Add(tool.Build());
}
