/*
 * Code-behind for an Avalonia user control that passes its browse click and its double-taps on
 * built-in and recent items to a controller, which callers set after construction.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Tortarix.UI.Library.Samples;

public partial class SfzBrowserView : UserControl
{
    public SfzBrowserView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// While this is null, each handler below does nothing.
    /// </summary>
    internal SfzBrowserController? Controller { get; set; }

    private void OnBrowse(object? sender, RoutedEventArgs e) => Controller?.OnBrowseAsync();

    private void OnBuiltInDoubleTapped(object? sender, TappedEventArgs e) =>
        Controller?.OnBuiltInDoubleTapped(sender, e);

    private void OnRecentDoubleTapped(object? sender, TappedEventArgs e) =>
        Controller?.OnRecentDoubleTapped(sender, e);
}
