using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Harmony.Style;

/// <summary>A flyout of check boxes, one per genre overlay toggle, anchored to a control.</summary>
internal static class GenreSettingsFlyout
{
    public static void Show(
        Control anchor,
        IEnumerable<(string Label, Func<bool> GetActive, Action<bool> SetActive)> toggles,
        Action? onChanged)
    {
        var stack = new StackPanel { Spacing = 4 };
        foreach (var (label, getActive, setActive) in toggles)
        {
            // IsChecked is set before the handler is attached, so building the box never calls
            // setActive.
            var box = new CheckBox
            {
                Content = label,
                IsChecked = getActive(),
                Foreground = Brush.Parse(KiwiPalette.Text),
            };
            box.IsCheckedChanged += (_, _) =>
            {
                // Every toggle writes through at once, and onChanged runs once per toggle.
                setActive(box.IsChecked == true);
                onChanged?.Invoke();
            };
            stack.Children.Add(box);
        }

        var flyout = new Flyout
        {
            Content = new Border
            {
                Background = Brush.Parse(KiwiPalette.Base),
                BorderBrush = Brush.Parse(KiwiPalette.Border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Child = stack,
            },
        };
        // Each call builds a new flyout and attaches it in place of any flyout the anchor had
        // before.
        FlyoutBase.SetAttachedFlyout(anchor, flyout);
        FlyoutBase.ShowAttachedFlyout(anchor);
    }
}
