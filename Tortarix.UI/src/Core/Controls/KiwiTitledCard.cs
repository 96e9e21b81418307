/*
 * Builds a card whose title sits in a header strip with a one-unit bottom divider, stacked above
 * the caller's body, which gets 12 units of padding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Core.Controls;

internal sealed class KiwiTitledCard : KiwiCardShell
{
    public KiwiTitledCard(string title, Control body)
    {
        var titleTb = KiwiStyle.SectionHeader(title);
        titleTb.VerticalAlignment = VerticalAlignment.Center;
        titleTb.Margin = new Thickness(12, 6);

        var header = new Border
        {
            BorderBrush     = KiwiStyle.MakeBrush(KiwiPalette.Active.Border),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child           = titleTb
        };

        // The shell's own padding is zeroed so the header divider is not inset; spacing comes from
        // the title margin and the body padding instead.
        Padding = new Thickness(0);

        var inner = new StackPanel();
        inner.Children.Add(header);
        inner.Children.Add(new Border
        {
            Padding = new Thickness(12),
            Child   = body
        });
        Child = inner;
    }
}
