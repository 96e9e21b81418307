using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Core.Controls;

/// <summary>Wraps a list item and draws the accent selection bar at its left edge while active.</summary>
public class KiwiSelectionBar : Decorator
{
    public static readonly StyledProperty<bool> IsActiveProperty =
        AvaloniaProperty.Register<KiwiSelectionBar, bool>(nameof(IsActive));

    static KiwiSelectionBar() => AffectsRender<KiwiSelectionBar>(IsActiveProperty);

    public bool IsActive
    {
        get => GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (IsActive)
            KiwiStyle.DrawSelectionBar(context, Bounds.Height);
    }
}
