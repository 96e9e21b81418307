using Avalonia.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Library.Catalog;

/// <summary>The catalog browser in a window of its own.</summary>
public sealed class CatalogBrowserDialog : Window
{
    public CatalogBrowserDialog(CatalogBrowserView view)
    {
        Title = "Get Instruments";
        // The window starts at 760×520, centred on the window that opens it.
        Width = 760;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = KiwiBackgrounds.SkinTile;
        Content = KiwiBackgrounds.StudioDialogChrome(view);
    }
}
