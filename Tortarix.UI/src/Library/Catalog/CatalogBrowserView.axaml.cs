/*
 * Loads the catalog browser markup and passes its action, list selection and source-link press
 * events to an assignable controller; events that arrive while no controller is set are ignored.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Tortarix.UI.Library.Catalog;

public partial class CatalogBrowserView : UserControl
{
    public CatalogBrowserView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public CatalogBrowserController? Controller { get; set; }

    private void OnCatalogAction(object sender, RoutedEventArgs e)
    {
        Controller?.OnAction(sender, e);
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Controller?.OnSelectionChanged(sender, e);
    }

    private void OnSourceLinkPressed(object sender, PointerPressedEventArgs e)
    {
        // The pointer event arguments are not passed on, so the controller gets neither the sender
        // nor the press details.
        Controller?.OnSourceLinkPressed();
    }
}
