using Avalonia;
using Avalonia.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Core.Controls;

/// <summary>The bar that holds the workspace tab toggles and the transport.</summary>
public sealed class ComposeToolbar : Border
{
    public ComposeToolbar()
    {
        Padding = new Thickness(KiwiStyle.ControlSpacing, 4);
        CornerRadius = new CornerRadius(KiwiStyle.PanelRadius);
        Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Surface);
    }

    protected override Type StyleKeyOverride => typeof(Border);
}
