using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>
/// An enabled effect in the strip: its name, its badge and a bypass dot. A click (press and release
/// without dragging, so the strip can still drag-reorder the cards) opens the detail popup, Enter
/// or Space does the same from the keyboard, the dot bypasses the effect, and the wheel nudges the
/// first macro. The card is the popup's placement target.
/// </summary>
internal sealed class EffectCompactCard : KiwiControl<EffectCardViewModel>
{
    private const double CardWidth = 124, CardHeight = 44, DotRadius = 5, DotHit = 18, ClickSlop = 4;
    private const float WheelStep = 0.05f;

    private IBrush _bg = null!, _text = null!, _sub = null!, _accent = null!;
    private IPen _border = null!;
    private Point? _pressAt;

    public EffectCompactCard(EffectCardViewModel vm) : base(vm)
    {
        Width = CardWidth;
        Height = CardHeight;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public event Action? ParameterChanged;
    public event Action? Activated;
    public event Action? OpenRequested;
    public event Action? BypassToggled;

    private Point DotCenter => new(CardWidth - 12, CardHeight / 2);

    protected override void OnThemeChanged()
    {
        _bg = KiwiStyle.MakeBrush(KiwiPalette.Active.SurfaceRaised);
        _text = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary);
        _sub = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        _accent = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        _border = KiwiStyle.MakePen(KiwiPalette.Active.Border);
    }

    protected override void Draw(DrawingContext dc)
    {
        dc.DrawRectangle(_bg, _border, new Rect(0.5, 0.5, CardWidth - 1, CardHeight - 1), 8, 8);
        bool hasBadge = !string.IsNullOrEmpty(VM.Badge);
        var name = Text(VM.Name, 13, VM.Bypassed ? _sub : _text, bold: true);
        name.MaxTextWidth = CardWidth - 34;
        name.MaxLineCount = 1;
        name.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(name, new Point(10, hasBadge ? 5 : (CardHeight - name.Height) / 2));
        if (hasBadge)
        {
            var badge = Text(VM.Badge, 10, _sub);
            badge.MaxTextWidth = CardWidth - 34;
            badge.MaxLineCount = 1;
            badge.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(badge, new Point(10, CardHeight - badge.Height - 5));
        }
        // A filled dot is an active effect; a hollow one is bypassed.
        dc.DrawEllipse(VM.Bypassed ? null : _accent, new Pen(_accent, 1.5), DotCenter, DotRadius, DotRadius);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Not handled: the strip's panel sees the press too and may start a reorder drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            _pressAt = e.GetPosition(this);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_pressAt is not { } start) return;
        _pressAt = null;
        var pos = e.GetPosition(this);
        if (Math.Abs(pos.X - start.X) > ClickSlop || Math.Abs(pos.Y - start.Y) > ClickSlop) return;
        if (Math.Abs(pos.X - DotCenter.X) <= DotHit / 2 && Math.Abs(pos.Y - DotCenter.Y) <= DotHit / 2)
        {
            VM.Bypassed = !VM.Bypassed;
            BypassToggled?.Invoke();
        }
        else
            OpenRequested?.Invoke();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key is not (Key.Enter or Key.Space)) return;
        Activated?.Invoke();
        e.Handled = true;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        int macro = -1;
        for (int i = 0; i < VM.Macros.Count && macro < 0; i++)
            if (VM.Macros[i].Kind is Tortarix.Audio.Effects.MacroKind.Knob or Tortarix.Audio.Effects.MacroKind.Slider)
                macro = i;
        if (macro < 0 || e.Delta.Y == 0) return;
        var m = VM.Macros[macro];
        VM.SetMacro(macro, Math.Clamp(VM.GetMacro(macro) + Math.Sign(e.Delta.Y) * WheelStep * (m.Max - m.Min), m.Min, m.Max));
        ParameterChanged?.Invoke();
        e.Handled = true;
    }
}
