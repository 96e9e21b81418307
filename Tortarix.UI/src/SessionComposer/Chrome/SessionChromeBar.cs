using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.SessionComposer.Chrome;

/// <summary>
/// The Session Composer window's own title bar: drag to move, metronome on/off, fullscreen and
/// close. It acts on the window it sits in (its TopLevel) and follows the view model's
/// <see cref="SessionComposerViewModel.IsFullscreen"/> and metronome state.
/// </summary>
internal sealed class SessionChromeBar : Border
{
    private readonly KiwiIconToggle _fullscreen;
    private readonly KiwiIconToggle _metronome;
    private readonly SessionComposerViewModel _vm;

    public SessionChromeBar(SessionComposerViewModel vm)
    {
        _vm = vm;
        Height = 40;
        Padding = new Thickness(KiwiStyle.PanelPadding, 4);
        Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Surface);
        BorderBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        BorderThickness = new Thickness(0, 0, 0, 1);

        _metronome = new KiwiIconToggle { Icon = "♩ Click", IsChecked = vm.IsMetronomeEnabled };
        // Writes to the view model. The PropertyChanged handler below sets the toggle back under
        // suppression, so the two never loop.
        _metronome.Toggled += on => _vm.IsMetronomeEnabled = on;
        _fullscreen = new KiwiIconToggle { Icon = "Full screen", IsChecked = vm.IsFullscreen };
        _fullscreen.Toggled += on =>
        {
            // Outside a Window, the toggle changes nothing.
            if (TopLevel.GetTopLevel(this) is Window window)
                window.WindowState = on ? WindowState.FullScreen : WindowState.Normal;
        };
        var close = new Button { Content = "✕", Focusable = false, Padding = new Thickness(10, 4) };
        close.Click += (_, _) => (TopLevel.GetTopLevel(this) as Window)?.Close();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = KiwiStyle.ControlSpacing };
        buttons.Children.Add(_metronome);
        buttons.Children.Add(_fullscreen);
        buttons.Children.Add(close);
        // Added to the row first and docked right, so the title fills the remaining width.
        DockPanel.SetDock(buttons, Dock.Right);

        var row = new DockPanel();
        row.Children.Add(buttons);
        row.Children.Add(new TextBlock
        {
            Text = "Session Composer",
            FontSize = KiwiStyle.FontMedium,
            FontWeight = FontWeight.Bold,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
            VerticalAlignment = VerticalAlignment.Center,
        });
        Child = row;

        vm.PropertyChanged += (_, e) =>
        {
            // Changes made elsewhere (F11, Escape, the setup panel) are shown without raising Toggled.
            if (e.PropertyName == nameof(SessionComposerViewModel.IsFullscreen)) Show(_fullscreen, _vm.IsFullscreen);
            else if (e.PropertyName == nameof(SessionComposerViewModel.IsMetronomeEnabled)) Show(_metronome, _vm.IsMetronomeEnabled);
        };
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // BeginMoveDrag needs the press event itself, so the drag starts here and only for the
        // left button.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && TopLevel.GetTopLevel(this) is Window window)
            window.BeginMoveDrag(e);
    }

    private static void Show(KiwiIconToggle toggle, bool on)
    {
        // IsChecked is set with events suppressed, so showing a state never raises Toggled or
        // writes back to the view model.
        toggle.SuppressEvents = true;
        toggle.IsChecked = on;
        toggle.SuppressEvents = false;
    }
}
