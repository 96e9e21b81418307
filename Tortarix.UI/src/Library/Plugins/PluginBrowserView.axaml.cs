/*
 * Plugin browser code-behind that loads its markup and forwards its filter, double-tap and rescan
 * events to an optional controller.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;

namespace Tortarix.UI.Library.Plugins;

public partial class PluginBrowserView : UserControl
{
    public PluginBrowserView() => InitializeComponent();

    /// <summary>
    /// While this is null, the three handlers below do nothing, so events raised before a
    /// controller is assigned are dropped.
    /// </summary>
    public PluginBrowserController? Controller { get; set; }

    private void OnFilterChanged(object? sender, RoutedEventArgs e) => Controller?.OnFilterChanged(sender, e);
    private void OnPluginDoubleTapped(object? sender, TappedEventArgs e) => Controller?.OnPluginDoubleTapped(sender, e);
    private void OnRescanPlugins(object? sender, RoutedEventArgs e) => Controller?.OnRescanPlugins(sender, e);
}
