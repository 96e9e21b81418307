using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Core.Controls;

/// <summary>A titled section whose body folds away when its header is clicked.</summary>
public sealed class CollapsibleSection : StackPanel
{
    private readonly Control _body;
    private readonly TextBlock _chevron;

    public CollapsibleSection(string title, Control body, bool defaultExpanded)
    {
        _body = body;
        _chevron = new TextBlock { FontSize = KiwiStyle.FontTiny, VerticalAlignment = VerticalAlignment.Center };
        var titleText = KiwiStyle.SectionHeader(title);
        titleText.VerticalAlignment = VerticalAlignment.Center;
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Background = Avalonia.Media.Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Margin = new Thickness(0, 0, 0, KiwiStyle.SectionHeaderGap),
            Children = { _chevron, titleText },
        };
        header.PointerPressed += (_, e) => { IsExpanded = !IsExpanded; e.Handled = true; };
        Children.Add(header);
        Children.Add(body);
        IsExpanded = defaultExpanded;
    }

    public bool IsExpanded
    {
        get => _body.IsVisible;
        set
        {
            _body.IsVisible = value;
            _chevron.Text = value ? "▼" : "▶";
        }
    }
}
