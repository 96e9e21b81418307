using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Tortarix.Core;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Core.Controls;

/// <summary>
/// Base of the custom-drawn controls: owns a view model, repaints when it changes and when the
/// palette changes. Subclasses build their brushes in <see cref="OnThemeChanged"/>, which runs
/// once before the first <see cref="Draw"/> and again on every theme switch.
/// </summary>
public abstract class KiwiControl<TVm> : Control where TVm : INotifyPropertyChanged
{
    private bool _themeApplied;

    protected KiwiControl(TVm vm)
    {
        VM = vm;
        // Both subscriptions last while the control is shown: a view model may outlive its
        // control (a popup card), and a theme switched while detached is applied on return.
        AttachedToVisualTree += (_, _) =>
        {
            vm.PropertyChanged += HandleViewModelChanged;
            KiwiPalette.ThemeChanged += HandleThemeChanged;
            HandleThemeChanged();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            vm.PropertyChanged -= HandleViewModelChanged;
            KiwiPalette.ThemeChanged -= HandleThemeChanged;
        };
    }

    public TVm VM { get; }

    /// <summary>Hands the bus to a view model that listens for messages.</summary>
    public void Connect(IMessageBus bus)
    {
        if (VM is IMessageReceiver receiver)
            receiver.Receive(bus);
    }

    public sealed override void Render(DrawingContext context)
    {
        if (!_themeApplied)
        {
            _themeApplied = true;
            OnThemeChanged();
        }
        Draw(context);
    }

    protected virtual void Draw(DrawingContext dc) { }

    protected virtual void OnThemeChanged() { }

    protected virtual void OnViewModelChanged(string? propertyName) => InvalidateVisual();

    protected static FormattedText Text(string text, double size, IBrush brush, bool bold = false) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            bold ? KiwiStyle.UITypeface : KiwiStyle.NormalTypeface, size, brush);

    private void HandleViewModelChanged(object? sender, PropertyChangedEventArgs e) => OnViewModelChanged(e.PropertyName);

    private void HandleThemeChanged()
    {
        _themeApplied = true;
        OnThemeChanged();
        InvalidateVisual();
    }
}
