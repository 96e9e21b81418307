/*
 * A small rounded button whose arrow shows ▶ while expanded and ◀ while collapsed, with a hover
 * background. A press flips the state and raises Toggled. Setting Expanded only updates the arrow
 * and raises nothing, so owners can sync it without triggering themselves.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;
using System;

namespace Tortarix.UI.Core.Controls;

internal sealed class PanelToggleButton : Border
{
    /// <summary>
    /// These brushes are built once, on first use of the type, from KiwiPalette's Surface, Overlay0
    /// and SubText1 values rather than from the Active palette.
    /// </summary>
    private static readonly IBrush NormalBg = KiwiStyle.MakeBrush(KiwiPalette.Surface);
    private static readonly IBrush HoverBg  = KiwiStyle.MakeBrush(KiwiPalette.Overlay0);
    private static readonly IBrush FgBrush  = KiwiStyle.MakeBrush(KiwiPalette.SubText1);

    private readonly TextBlock _icon;
    private bool _expanded = true;

    public PanelToggleButton()
    {
        _icon = new TextBlock
        {
            Text = "▶",
            FontSize = 15,
            Foreground = FgBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        Background   = NormalBg;
        CornerRadius = new CornerRadius(8);
        Padding      = new Thickness(8, 4);
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        Child        = _icon;
        Cursor       = new Cursor(StandardCursorType.Hand);
    }

    public bool Expanded
    {
        get => _expanded;
        set
        {
            if (_expanded == value) return;
            _expanded = value;
            _icon.Text = _expanded ? "▶" : "◀";
        }
    }

    public event Action<bool>? Toggled;

    protected override void OnPointerEntered(PointerEventArgs e)
    { base.OnPointerEntered(e); Background = HoverBg; }

    protected override void OnPointerExited(PointerEventArgs e)
    { base.OnPointerExited(e); Background = NormalBg; }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Each press flips the state at once; no release or click is waited for.
        _expanded = !_expanded;
        _icon.Text = _expanded ? "▶" : "◀";
        Toggled?.Invoke(_expanded);
    }
}
