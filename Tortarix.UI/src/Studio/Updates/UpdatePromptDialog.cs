using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Studio.Updates;

/// <summary>
/// Offers a newer release found by the update check. Closes with true to download it and restart
/// into it, false to keep working.
/// </summary>
internal sealed class UpdatePromptDialog : Window
{
    public UpdatePromptDialog()
    {
        Title = "Update available";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = KiwiBackgrounds.SkinTile;

        var install = new Button { Content = "Install and restart", Background = Brush.Parse(KiwiPalette.Primary), Foreground = Brush.Parse(KiwiPalette.Base) };
        // This only returns true; the caller does the download and install.
        install.Click += (_, _) => Close(true);
        var later = new Button { Content = "Later" };
        later.Click += (_, _) => Close(false);

        Content = KiwiBackgrounds.StudioDialogChrome(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    // The dialog never saves the project itself, hence the warning here.
                    Text = "A new version of Tortarix is available. Installing it restarts the studio: save your project first.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush.Parse(KiwiPalette.Text),
                },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { later, install } },
            },
        });
    }
}
