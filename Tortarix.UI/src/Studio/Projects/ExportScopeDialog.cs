using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Studio.Projects;

/// <summary>
/// Asked before an export when a track is muted or soloed: closes with true to export every track,
/// false for only the tracks that are heard, and null when cancelled.
/// </summary>
internal sealed class ExportScopeDialog : Window
{
    public ExportScopeDialog()
    {
        Title = "Export";
        Width = 380;
        // The width is fixed and the height follows the content, so the wrapped question sets how
        // tall the dialog is.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = KiwiBackgrounds.SkinTile;

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(new TextBlock
        {
            Text = "Some tracks are muted or soloed. What should the export include?",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse(KiwiPalette.Text),
        });
        stack.Children.Add(MakeButton("All tracks", true, KiwiPalette.Primary, KiwiPalette.Base));
        stack.Children.Add(MakeButton("Only the tracks I hear", false, KiwiPalette.Surface, KiwiPalette.Text));
        stack.Children.Add(MakeButton("Cancel", null, KiwiPalette.Base, KiwiPalette.SubText0));
        Content = KiwiBackgrounds.StudioDialogChrome(stack);
    }

    private Button MakeButton(string text, bool? result, string background, string foreground)
    {
        var button = new Button
        {
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0, 8),
            CornerRadius = new CornerRadius(8),
            Background = Brush.Parse(background),
            Foreground = Brush.Parse(foreground),
        };
        // The value passed here is what ShowDialog returns. Cancel passes null, which is the same
        // as closing the window with its close button, so the caller needs only one cancel case.
        button.Click += (_, _) => Close(result);
        return button;
    }
}
