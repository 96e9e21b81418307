using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;
using System;

namespace Tortarix.UI.Core.Controls;

/// <summary>
/// Encapsulates a light-dismiss Popup for parameter knob controls:
///   Escape: close popup, return focus to the placement target
///   Click elsewhere: close popup
/// </summary>
internal sealed class ParamPopup
{
    private readonly Popup _popup;
    private readonly Control _placementTarget;

    /// <summary>
    /// Builds a styled border container for the popup content.
    /// The 'Content' control should be sized to fit (e.g. a KiwiSlider of height 24).
    /// </summary>
    /// <remarks>A persistent popup stays open on clicks elsewhere; Escape or Close still closes it.</remarks>
    public ParamPopup(Control content, Control placementTarget, bool kiwiChrome = false, bool persistent = false)
    {
        _placementTarget = placementTarget;
        var inset = new Border
        {
            BoxShadow    = KiwiBackgrounds.SkinTileInsetGlow,
            Background   = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Child        = content,
        };

        // With kiwiChrome the popup gets a 5-pixel black border; otherwise a 1-pixel border in the
        // theme colour.
        var chrome = new Border
        {
            Background      = KiwiBackgrounds.SkinTile,
            BorderBrush     = kiwiChrome
                              ? Brushes.Black
                              : Brush.Parse(KiwiPalette.Active.Border),
            BorderThickness = new Thickness(kiwiChrome ? 5 : 1),
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(0),
            Child           = inset,
            Focusable       = true,
        };

        chrome.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            Close();
            e.Handled = true;
        };

        _popup = new Popup
        {
            Child              = chrome,
            PlacementTarget    = placementTarget,
            Placement          = PlacementMode.Top,
            IsLightDismissEnabled = !persistent,
        };

        // Attaching the popup as a logical child of the window, or of the target itself when it
        // has no window yet, lets it inherit styles and resources.
        var overlayHost = TopLevel.GetTopLevel(placementTarget) ?? placementTarget;
        ((ISetLogicalParent)_popup).SetParent(overlayHost);
    }

    public bool IsOpen => _popup.IsOpen;

    public void Close()
    {
        if (!_popup.IsOpen) return;
        _popup.Close();
        // Focus goes back to the placement target only when this method closes the popup; a light
        // dismiss does not return focus.
        _placementTarget.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }

    public event EventHandler<EventArgs>? Closed
    {
        add => _popup.Closed += value;
        remove => _popup.Closed -= value;
    }

    public void Open()
    {
        _popup.Open();
        // Focusing the chrome on open is what lets the Escape handler see key presses.
        _popup.Child?.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }
}
