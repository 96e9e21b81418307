using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Studio.Startup;

/// <summary>The window shown while the studio starts: a title, a progress bar and the current step.</summary>
internal sealed class SplashWindow : Window
{
    private readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 100, Height = 6 };
    private readonly TextBlock _status = new() { FontSize = 12 };

    public SplashWindow()
    {
        Title = "Tortarix";
        Width = 360;
        SizeToContent = SizeToContent.Height;
        // The splash is centred on the screen because there is no owner window yet at start-up.
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = false;
        // With no decorations there is no title bar, so the user can neither move nor close the
        // splash.
        WindowDecorations = WindowDecorations.None;
        Background = KiwiBackgrounds.SkinTile;

        _status.Foreground = Brush.Parse(KiwiPalette.SubText0);
        _progress.Foreground = Brush.Parse(KiwiPalette.AccentBright);
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(new TextBlock
        {
            Text = "Tortarix",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse(KiwiPalette.Text),
        });
        stack.Children.Add(_progress);
        stack.Children.Add(_status);
        Content = KiwiBackgrounds.StudioDialogChrome(stack);
    }

    /// <summary>Shows how far start-up has come (0-100) and what it is doing.</summary>
    public void ReportProgress(int percent, string text)
    {
        // Out-of-range values are clamped, e.g. 120 shows as 100 and -5 as 0.
        _progress.Value = Math.Clamp(percent, 0, 100);
        _status.Text = text;
    }
}
