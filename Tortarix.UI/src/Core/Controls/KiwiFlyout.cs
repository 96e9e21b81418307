using Avalonia;
using Avalonia.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Core.Controls;

/// <summary>A flyout whose presenter takes the palette's raised surface and border.</summary>
public class KiwiFlyout : Flyout
{
    protected override Control CreatePresenter()
    {
        var presenter = base.CreatePresenter();
        if (presenter is FlyoutPresenter fp)
        {
            fp.Background = KiwiStyle.MakeBrush(KiwiPalette.Active.SurfaceRaised);
            fp.BorderBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
            fp.BorderThickness = new Thickness(1);
            fp.CornerRadius = new CornerRadius(KiwiStyle.ButtonRadius);
            fp.Padding = new Thickness(KiwiStyle.ControlSpacing);
        }
        return presenter;
    }
}
