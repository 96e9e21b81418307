using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace Tortarix.UI.Core.Controls;

/// <summary>A rotary knob drawn by <see cref="KnobRenderer"/>; dragging up raises the value.</summary>
public sealed class KiwiKnobViewModel : ViewModelBase
{
    private string _label = "";
    private float _value;
    private string _displayText = "";

    public string Label { get => _label; set => Set(ref _label, value); }
    public float Value { get => _value; set => Set(ref _value, value); }
    public string DisplayText { get => _displayText; set => Set(ref _displayText, value); }
}

public sealed class KiwiKnob : KiwiControl<KiwiKnobViewModel>
{
    private double _dragStartY;
    private float _dragStartValue;
    private bool _dragging;

    public KiwiKnob(KiwiKnobViewModel vm) : base(vm)
    {
        Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
    }

    public double Radius { get; set; } = 20;
    public double PenWidth { get; set; } = 4;
    public Action<float>? ValueChanged { get; set; }

    protected override Size MeasureOverride(Size availableSize) =>
        new(Radius * 2, Radius * 2 + 20);

    protected override void Draw(DrawingContext dc) =>
        KnobRenderer.DrawKnob(dc, 0, 0, VM.Value, VM.Label, Radius, PenWidth, valueText: VM.DisplayText);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _dragging = true;
        _dragStartY = e.GetPosition(this).Y;
        _dragStartValue = VM.Value;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_dragging) return;
        var value = KnobRenderer.ComputeDragValue(_dragStartY, e.GetPosition(this).Y, _dragStartValue);
        if (value == VM.Value) return;
        VM.Value = value;
        ValueChanged?.Invoke(value);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        _dragging = false;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
        e.Pointer.Capture(null);
    }
}
