using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Studio.Startup;

/// <summary>
/// Offers the crash-recovery snapshot at start-up. Closes with true to restore it and false to
/// discard it; closing the window gives null, which the caller treats as discard.
/// </summary>
internal sealed class RecoveryPromptDialog : Window
{
    public RecoveryPromptDialog(DateTime lastSaved)
    {
        Title = "Recover Project";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = KiwiBackgrounds.SkinTile;

        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(new TextBlock
        {
            Text = "Tortarix didn't close properly",
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse(KiwiPalette.Text),
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"A recovery copy of your project was saved {lastSaved:g}. Restore it?",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse(KiwiPalette.SubText0),
        });

        var restore = MakeButton("Restore", primary: true);
        // This dialog has no cancel button. The caller must read a null from closing the window as
        // discard.
        restore.Click += (_, _) => Close(true);
        var discard = MakeButton("Discard", primary: false);
        discard.Click += (_, _) => Close(false);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(restore);
        // Restore is added first, so it stands to the left of Discard.
        buttons.Children.Add(discard);
        stack.Children.Add(buttons);
        Content = KiwiBackgrounds.StudioDialogChrome(stack);
    }

    /// <summary>
    /// This is static because the button uses no instance state.
    /// </summary>
    private static Button MakeButton(string text, bool primary) => new()
    {
        Content = text,
        Padding = new Thickness(16, 8),
        CornerRadius = new CornerRadius(8),
        Background = Brush.Parse(primary ? KiwiPalette.Primary : KiwiPalette.Surface),
        Foreground = Brush.Parse(primary ? KiwiPalette.Base : KiwiPalette.Text),
    };
}
