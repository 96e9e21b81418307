using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>
/// Spreads a number of hits as evenly as the lane's steps allow, turned by a rotation. It starts
/// from the lane's own hit count; "Revert" puts back the steps the lane had when it opened.
/// </summary>
internal sealed class DrumEuclidPopup
{
    private readonly DrumStepEditorViewModel _vm;
    private readonly int _voice;
    private readonly int _steps;
    private readonly bool[] _before;
    private readonly TextBlock _hitsText = Value();
    private readonly TextBlock _rotationText = Value();
    private readonly ParamPopup _popup;
    private int _hits;
    private int _rotation;

    public DrumEuclidPopup(DrumStepEditorViewModel vm, int voice, string name, int steps, Control anchor)
    {
        _vm = vm;
        _voice = voice;
        // At least one step, so the clamp range is valid and the modulo in Set never divides by
        // zero.
        _steps = Math.Max(1, steps);
        // Taken once when the popup opens. Revert always returns to this snapshot, not to the last
        // pattern applied.
        _before = vm.CaptureLaneSteps(voice);
        _hits = vm.LaneHitCount(voice);

        var panel = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(12) };
        panel.Children.Add(new TextBlock
        {
            Text = $"Euclid — {name}",
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
        });
        panel.Children.Add(Row("hits", _hitsText, () => Set(_hits - 1, _rotation), () => Set(_hits + 1, _rotation)));
        panel.Children.Add(Row("rotate", _rotationText, () => Set(_hits, _rotation - 1), () => Set(_hits, _rotation + 1)));

        var revert = DrumPopupButtons.Small("Revert", "Put back the lane's steps as they were");
        revert.Click += (_, _) =>
        {
            // Revert does not call ApplyEuclid. The lane keeps the restored steps until the next
            // hits or rotate click.
            _vm.RestoreLaneSteps(_voice, _before);
            _hits = _vm.LaneHitCount(_voice);
            _rotation = 0;
            Refresh();
        };
        panel.Children.Add(revert);

        _popup = new ParamPopup(panel, anchor, false);
        Refresh();
    }

    public void Open() => _popup.Open();

    private void Set(int hits, int rotation)
    {
        // For 16 steps, -1 hits becomes 0 and 17 becomes 16.
        _hits = Math.Clamp(hits, 0, _steps);
        // The rotation wraps around the lane.
        _rotation = ((rotation % _steps) + _steps) % _steps;
        // Each click writes the whole lane again from the current hits and rotation.
        _vm.ApplyEuclid(_voice, _hits, _rotation);
        Refresh();
    }

    private void Refresh()
    {
        _hitsText.Text = $"{_hits} of {_steps}";
        _rotationText.Text = _rotation.ToString();
    }

    private static StackPanel Row(string caption, TextBlock value, Action less, Action more)
    {
        var minus = DrumPopupButtons.Small("−", "Less");
        var plus = DrumPopupButtons.Small("+", "More");
        minus.Click += (_, _) => less();
        plus.Click += (_, _) => more();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        row.Children.Add(new TextBlock
        {
            Text = caption,
            Width = 48,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
        });
        row.Children.Add(minus);
        row.Children.Add(value);
        row.Children.Add(plus);
        return row;
    }

    private static TextBlock Value() => new()
    {
        MinWidth = 52,
        FontSize = 11,
        FontWeight = FontWeight.Bold,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
    };
}

/// <summary>The small flat buttons of the drum editor's popups and toolbar.</summary>
internal static class DrumPopupButtons
{
    public static Button Small(string content, string tooltip)
    {
        var button = new Button
        {
            Content = content,
            FontSize = 12,
            Padding = new Avalonia.Thickness(8, 2),
            MinWidth = 22,
            Focusable = false,
            Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Surface),
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(8),
        };
        ToolTip.SetTip(button, tooltip);
        return button;
    }
}
