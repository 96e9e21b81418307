/*
 * Shows a small fixed-width dialog inviting the user to browse a catalog of extra instruments. It
 * has two buttons that close the window with a result: true for "Browse Catalog" and false for
 * "Maybe Later". A caller awaiting the dialog's result decides what to do with it. Closing the
 * window any other way supplies no result.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Studio.Shell;

internal sealed class CatalogOfferDialog : Window
{
    public CatalogOfferDialog()
    {
        Title = "Explore Instruments";
        // The icon is loaded from an Avalonia embedded resource in the Tortarix.UI assembly.
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new System.Uri("avares://Tortarix.UI/icon.png")));
        Width = 420;
        // Width is fixed at 420 while height follows the content, so the wrapped body text decides
        // how tall the window is. Together with CanResize = false, the user cannot change the
        // size.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = KiwiBackgrounds.SkinTile;

        var heading = new TextBlock
        {
            Text = "You're all set!",
            Foreground = Brush.Parse(KiwiPalette.Text),
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.Bold,
        };

        var body = new TextBlock
        {
            Text = "Tortarix comes with built-in synthesizers that are ready to use. " +
                   "You can also browse our catalog to download additional instruments — pianos, strings, drums, and more.",
            Foreground = Brush.Parse(KiwiPalette.SubText0),
            FontSize = 13,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };

        var exploreButton = new Button
        {
            Content = "Browse Catalog",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            FontSize = 13,
            Padding = new Avalonia.Thickness(0, 10),
            Background = Brush.Parse(KiwiPalette.Primary),
            Foreground = Brush.Parse(KiwiPalette.Base),
            CornerRadius = new CornerRadius(8),
        };
        // Closing with true is the signal that the user wants to open the catalog.
        exploreButton.Click += (_, _) => Close(true);

        var laterButton = new Button
        {
            Content = "Maybe Later",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            FontSize = 13,
            Padding = new Avalonia.Thickness(0, 10),
            Background = Brushes.Transparent,
            Foreground = Brush.Parse(KiwiPalette.SubText0),
            CornerRadius = new CornerRadius(8),
        };
        // Closing with false declines the offer without opening anything.
        laterButton.Click += (_, _) => Close(false);

        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(heading);
        stack.Children.Add(body);
        stack.Children.Add(exploreButton);
        stack.Children.Add(laterButton);

        // The button stack is wrapped in the shared studio dialog chrome rather than set as the
        // window content directly.
        Content = KiwiBackgrounds.StudioDialogChrome(stack);
    }

    private void OnExploreClick(object? sender, RoutedEventArgs e) { Close(true); }
    private void OnLaterClick(object? sender, RoutedEventArgs e) { Close(false); }
}
