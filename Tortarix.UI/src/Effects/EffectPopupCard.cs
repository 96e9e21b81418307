/*
 * Draws and handles input for a fixed-width effect card: a header with title, Remove link, enable
 * box and close glyph, then wrapping preset pills, one full-width row per selector macro, and a
 * single left-to-right row of knobs, sliders and toggles. Drawing, measuring and hit-testing each
 * rebuild the same layout from the shared constants and the view model, so a change to spacing or
 * wrapping in one must be copied into the others. Pointer presses either act at once or start a
 * knob or slider drag that pointer moves continue and release ends. Every value change made here
 * goes through the view model and then raises ParameterChanged.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.Audio.Effects;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

internal sealed class EffectPopupCard : KiwiControl<EffectCardViewModel>
{
  private const double PopupCardWidth = 560;
  private const double PopupHeaderHeight = 48;
  private const double PopupPresetRowHeight = 40;
  private const double PopupPresetPillPad = 8;
  private const double PopupSelectorRowHeight = 54;
  private const double PopupSelectorHeight = 34;

  private const double PopupMacroRowHeight = 128;
  private const double PopupMacroGap = 44;
  private const double PopupKnobRadius = 40;
  private const double PopupSliderWidth = 240;
  private const double PopupSliderHeight = 12;
  private const double PopupToggleWidth = 150;
  private const double PopupToggleHeight = 38;
  private const double PopupPad = 22;
  private const double PopupCloseSize = 22;

  /// <summary>
  /// Brushes are static, so every card shares them; they stay null until OnThemeChanged fills them
  /// from the active palette.
  /// </summary>
  private static IBrush _bgBrush;
  private static IBrush _headerBrush;
  private static IBrush _textBrush;
  private static IBrush _subTextBrush;
  private static IBrush _accentBrush;
  private static IBrush _surfaceBrush;
  private static IBrush _borderBrush;
  private static IPen _borderPen;

  /// <summary>
  /// Index into VM.Macros of the knob or slider being dragged, or -1 when no drag is active.
  /// </summary>
  private int _dragMacroIndex = -1;
  private float _dragStartValue;
  private double _dragStartY;
  private readonly HashSet<int> _hiddenMacros;

  public EffectPopupCard(EffectCardViewModel vm, IReadOnlyCollection<int>? hiddenMacros = null)
    : base(vm)
  {
    // The hidden set is copied, so later changes to the caller's collection don't affect this
    // card; null means nothing is hidden.
    _hiddenMacros = hiddenMacros is null ? new HashSet<int>() : new HashSet<int>(hiddenMacros);
    Width = PopupCardWidth;
    MinHeight = PopupHeaderHeight;
    ClipToBounds = true;
  }

  /// <summary>
  /// True if macro <paramref name="index"/> is a normal (non-advanced) macro that the user
  /// hasn't hidden. Hidden macros are excluded from the popup's grid entirely.
  /// </summary>
  private bool IsGridMacro(int index) => !VM.Macros[index].Advanced && !_hiddenMacros.Contains(index);

  /// <summary>True if any grid macro is a knob, slider or toggle (anything but a selector) —
  /// i.e. whether there's a row of controls to draw below the selector row(s).</summary>
  private bool HasRowMacros()
  {
    for (int j = 0; j < VM.Macros.Count; j++)
      if (IsGridMacro(j) && VM.Macros[j].Kind != MacroKind.Selector) return true;
    return false;
  }

  public event System.Action? CloseRequested;
  public event System.Action? ParameterChanged;

  /// <summary>Raised when the user clicks the "Remove" link beside this card's title.</summary>
  public event System.Action? RemoveRequested;

  /// <summary>
  /// Sections are drawn top to bottom with a running y, in the same order and heights that
  /// MeasureOverride adds up.
  /// </summary>
  protected override void Draw(DrawingContext dc)
  {
    var w = Bounds.Width;
    var rect = new Rect(0, 0, w, Bounds.Height);
    dc.DrawRectangle(_bgBrush, _borderPen, rect, 8, 8);

    DrawHeader(dc);

    double y = PopupHeaderHeight;

    if (VM.PresetNames.Count > 0)
    {
      DrawPresetPills(dc, y);
      y += PresetBlockHeight();
    }

    y = DrawSelectors(dc, y);
    DrawMacros(dc, y);
  }

  /// <summary>
  /// Height is the sum of the sections, with a fixed width. For example, no presets, two visible
  /// selectors and one knob give 48 + 0 + 2 × 54 + 128 = 284.
  /// </summary>
  protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
  {
    var h = PopupHeaderHeight;
    h += PresetBlockHeight();
    h += SelectorCount() * PopupSelectorRowHeight;
    if (HasRowMacros()) h += PopupMacroRowHeight;
    return new Avalonia.Size(PopupCardWidth, h);
  }

  protected override void OnPointerMoved(PointerEventArgs e)
  {
    base.OnPointerMoved(e);
    if (_dragMacroIndex < 0) return;

    var pos = e.GetPosition(this);
    var macro = VM.Macros[_dragMacroIndex];

    // Knob values come from vertical travel since the press, measured from the value captured in
    // HandleMacroPress.
    if (macro.Kind == MacroKind.Knob)
    {
      var v = KnobRenderer.ComputeDragValue(_dragStartY, pos.Y, _dragStartValue, 100, macro.Min, macro.Max);
      VM.SetMacro(_dragMacroIndex, v);
      ParameterChanged?.Invoke();
    }
    else if (macro.Kind == MacroKind.Slider)
    {
      // Slider values come from the absolute pointer X across the track, clamped to the macro's
      // range: a track starting at x = 22 and a pointer at 142 gives 120 / 240 = 0.5.
      var x = GetMacroX(_dragMacroIndex);
      var v = Math.Clamp((float)((pos.X - x) / PopupSliderWidth), macro.Min, macro.Max);
      VM.SetMacro(_dragMacroIndex, v);
      ParameterChanged?.Invoke();
    }
  }

  protected override void OnPointerPressed(PointerPressedEventArgs e)
  {
    base.OnPointerPressed(e);
    var pos = e.GetPosition(this);

    if (pos.Y < PopupHeaderHeight)
    {
      // Header hit zones, right to left: with a 560-wide card the close glyph starts at 516 and
      // takes clicks from 512, the enable box starts at 488 and takes 484 to 512, and the Remove
      // link sits 10 to the left of the box, padded by 4 on each side.
      var closeX = Bounds.Width - PopupPad - PopupCloseSize;
      if (pos.X >= closeX - 4)
      {
        CloseRequested?.Invoke();
        e.Handled = true;
        return;
      }

      var toggleX = closeX - 8 - 20;
      if (pos.X >= toggleX - 4 && pos.X < closeX - 4)
      {
        VM.Enabled = !VM.Enabled;
        ParameterChanged?.Invoke();
        e.Handled = true;
        return;
      }

      // Remove's width is measured again here with the same text and size as DrawHeader, so the
      // hit zone matches the drawn link.
      var removeText = Text("Remove", 13, _subTextBrush);
      var removeX = toggleX - 10 - removeText.Width;
      if (pos.X >= removeX - 4 && pos.X < removeX + removeText.Width + 4)
      {
        RemoveRequested?.Invoke();
        e.Handled = true;
        return;
      }
    }

    double y = PopupHeaderHeight;

    // Any click inside the preset block is marked handled, even when it lands between pills.
    if (VM.PresetNames.Count > 0)
    {
      var presetH = PresetBlockHeight();
      if (pos.Y >= y && pos.Y < y + presetH)
      {
        HandlePresetClick(pos, y);
        e.Handled = true;
        return;
      }
      y += presetH;
    }

    // Selectors advance y by ref, so when no selector row is hit, y ends at the top of the knob,
    // slider and toggle row.
    if (HandleSelectorPress(pos, ref y, e))
      return;

    // Clicks above that row that weren't consumed, such as header clicks that miss every button,
    // are ignored.
    if (pos.Y < y) return;
    HandleMacroPress(pos, y, e);
  }

  protected override void OnPointerReleased(PointerReleasedEventArgs e)
  {
    base.OnPointerReleased(e);
    // Any release ends a drag, whichever button was pressed.
    _dragMacroIndex = -1;
  }

  protected override void OnThemeChanged()
  {
    _bgBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.SurfaceRaised);
    _headerBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Surface);
    _textBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary);
    _subTextBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
    _accentBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
    _surfaceBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Surface);
    _borderBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
    _borderPen = KiwiStyle.MakePen(KiwiPalette.Active.Border, 1);
  }

  /// <summary>
  /// Only a change to Enabled asks for a new measure; every change redraws.
  /// </summary>
  protected override void OnViewModelChanged(string propertyName)
  {
    if (propertyName == nameof(EffectCardViewModel.Enabled))
      InvalidateMeasure();
    InvalidateVisual();
  }

  private void DrawHeader(DrawingContext dc)
  {
    var w = Bounds.Width;
    var rect = new Rect(0, 0, w, PopupHeaderHeight);
    // The header is drawn over the card background with the same corner radius, so its top corners
    // line up with the card's.
    dc.DrawRectangle(_headerBrush, null, rect, 8, 8);

    // A disabled effect shows its title in the secondary text colour.
    var nameText = Text(VM.Name, 15, VM.Enabled ? _textBrush : _subTextBrush, bold: true);
    dc.DrawText(nameText, new Point(PopupPad, (PopupHeaderHeight - nameText.Height) / 2));

    var closeX = w - PopupPad - PopupCloseSize;
    var closeY = (PopupHeaderHeight - PopupCloseSize) / 2;
    var closeText = Text("✕", 14, _subTextBrush);
    dc.DrawText(closeText, new Point(closeX + (PopupCloseSize - closeText.Width) / 2, closeY + (PopupCloseSize - closeText.Height) / 2));

    var toggleX = closeX - 8 - 20;
    const double toggleY = 14;
    const double toggleSize = 20;

    const double removeFontSize = 13;
    const double removeGap = 10;
    var removeText = Text("Remove", removeFontSize, _subTextBrush);
    var removeX = toggleX - removeGap - removeText.Width;
    dc.DrawText(removeText, new Point(removeX, (PopupHeaderHeight - removeText.Height) / 2));

    var toggleRect = new Rect(toggleX, toggleY, toggleSize, toggleSize);
    dc.DrawRectangle(
        VM.Enabled ? _accentBrush : Avalonia.Media.Brushes.Transparent,
        _borderPen,
        toggleRect, 3, 3);
    if (VM.Enabled)
    {
      // The check mark uses the header brush so it shows against the accent-filled box.
      var checkText = Text("✓", 14, _headerBrush, bold: true);
      dc.DrawText(checkText, new Point(toggleX + (toggleSize - checkText.Width) / 2, toggleY + (toggleSize - checkText.Height) / 2));
    }
  }

  private static void DrawKnob(DrawingContext dc, double x, double y, float value, MacroDescriptor macro)
  {
    // Each knob is drawn at its top-left x and y and shows its label and the macro's formatted
    // value.
    KnobRenderer.DrawKnob(dc, x, y, value, macro.Label, PopupKnobRadius, 5, 13, 2, null, macro.FormatDisplay(value));
  }

  /// <summary>
  /// Layout here must match GetMacroX and HandleMacroPress: each knob takes 80 + 44, each slider
  /// 240 + 44 and each toggle 150 + 44, counting only grid macros in list order.
  /// </summary>
  private void DrawMacros(DrawingContext dc, double y)
  {
    var x = PopupPad;

    for (int i = 0; i < VM.Macros.Count; i++)
    {
      var macro = VM.Macros[i];
      if (!IsGridMacro(i)) continue;

      var val = VM.GetMacro(i);

      switch (macro.Kind)
      {
        case MacroKind.Knob:
          DrawKnob(dc, x, y + 4, val, macro);
          x += PopupKnobRadius * 2 + PopupMacroGap;
          break;
        case MacroKind.Slider:
          DrawSlider(dc, x, y + 4, val, macro);
          x += PopupSliderWidth + 44;
          break;
        // Selectors are full-width rows, drawn first (before knobs/sliders) by
        // DrawSelectors, so they're skipped here.
        case MacroKind.Toggle:
          DrawToggle(dc, x, y + 4, val, macro);
          x += PopupToggleWidth + PopupMacroGap;
          break;
      }
    }
  }

  /// <summary>Number of selector macros shown (i.e. not advanced + not hidden).</summary>
  private int SelectorCount()
  {
    int n = 0;
    for (int i = 0; i < VM.Macros.Count; i++)
      if (VM.Macros[i].Kind == MacroKind.Selector && IsGridMacro(i))
        n++;
    return n;
  }

  /// <summary>Draws each visible selector macro as a full-width row: the label above, then the
  /// option buttons filling the card's content width.</summary>
  private double DrawSelectors(DrawingContext dc, double y)
  {
    for (int i = 0; i < VM.Macros.Count; i++)
    {
      var macro = VM.Macros[i];
      if (macro.Kind != MacroKind.Selector) continue;
      if (!IsGridMacro(i)) continue;

      DrawSelector(dc, y, macro, VM.GetMacro(i));
      y += PopupSelectorRowHeight;
    }
    return y;
  }

  private void DrawSelector(DrawingContext dc, double y, MacroDescriptor macro, float value)
  {
    // Selectors without their own labels fall back to the two labels Off and On.
    var labels = macro.ToggleLabels ?? new[] { "Off", "On" };
    var n = Math.Max(labels.Length, 1);

    var labelText = Text(macro.Label, 13, _subTextBrush);
    dc.DrawText(labelText, new Point(PopupPad, y + 2));

    // The label takes the first 18 units of the 54-unit row, and the 34-high button strip follows,
    // ending at 52.
    var rowTop = y + 18;
    const double controlWidth = PopupCardWidth - PopupPad * 2;
    var btnW = controlWidth / n;
    var selectorRect = new Rect(PopupPad, rowTop, controlWidth, PopupSelectorHeight);
    dc.DrawRectangle(_surfaceBrush, _borderPen, selectorRect, 4, 4);

    // The accent block is drawn first, so the selected button's text sits on top of it.
    int selected = SelectorIndex(value, n);
    dc.DrawRectangle(_accentBrush, null, new Rect(PopupPad + selected * btnW, rowTop, btnW, PopupSelectorHeight), 4, 4);

    for (int i = 0; i < n; i++)
    {
      bool isSelected = i == selected;
      var t = Text(labels[i], 13, isSelected ? _headerBrush : _subTextBrush);
      dc.DrawText(t, new Point(PopupPad + i * btnW + (btnW - t.Width) / 2,
        rowTop + (PopupSelectorHeight - t.Height) / 2));
    }
  }

  /// <summary>
  /// Maps a 0..1 value onto n evenly spaced buttons: with n = 3, 0.5 gives round(1.0) = 1 and 0.8
  /// gives round(1.6) = 2, then the result is clamped to 0..n-1.
  /// </summary>
  private static int SelectorIndex(float value, int n)
  {
    if (n <= 1) return 0;
    return Math.Clamp((int)Math.Round(value * (n - 1)), 0, n - 1);
  }

  /// <summary>Hit-tests each visible selector row; a click picks the button the pointer is over.
  /// Advances <paramref name="y"/> past each selector row it passes so the non-selector
  /// macros still lay out correctly below.</summary>
  private bool HandleSelectorPress(Point pos, ref double y, PointerPressedEventArgs e)
  {
    for (int i = 0; i < VM.Macros.Count; i++)
    {
      var macro = VM.Macros[i];
      if (macro.Kind != MacroKind.Selector) continue;
      if (!IsGridMacro(i)) continue;

      if (pos.Y >= y && pos.Y < y + PopupSelectorRowHeight)
      {
        var labels = macro.ToggleLabels ?? new[] { "Off", "On" };
        int n = Math.Max(labels.Length, 1);
        const double controlWidth = (float)(PopupCardWidth - PopupPad * 2);
        var btnW = controlWidth / n;
        // Button widths match DrawSelector. With three labels the strip is 516 wide, each button
        // is 172, and a click at X = 300 gives (300 − 22) / 172 = 1.6, so index 1 and a stored
        // value of 1 / 2 = 0.5. SelectorIndex maps that value back to the same button.
        var idx = Math.Clamp((int)((pos.X - PopupPad) / btnW), 0, n - 1);
        VM.SetMacro(i, n > 1 ? (float)idx / (n - 1) : 0);
        ParameterChanged?.Invoke();
        e.Handled = true;
        return true;
      }
      y += PopupSelectorRowHeight;
    }
    return false;
  }

  /// <summary>Draws the preset pills, wrapping onto extra rows when they don't all fit on one.</summary>
  private void DrawPresetPills(DrawingContext dc, double top)
  {
    var x = PopupPad;
    var y = top;
    var rowH = PopupSelectorHeight;

    const double fontSize = 13;

    foreach (var name in VM.PresetNames)
    {
      var isSelected = name == VM.PresetName;
      var t = Text(name, fontSize, isSelected ? _headerBrush : _subTextBrush);
      var w = t.Width + PopupPresetPillPad * 2;

      // Wrap to a new row when this pill wouldn't fit before the card's right padding.
      var rightLimit = PopupCardWidth - PopupPad;
      // A pill wraps only if it isn't already first in its row, so a pill wider than the row still
      // sits alone on its own row instead of looping.
      if (x > PopupPad && x + w > rightLimit)
      {
        x = PopupPad;
        y += PopupPresetRowHeight;
      }

      // Pills are 34 high and centred in a 40-high row, which leaves 3 above and below.
      var rect = new Rect(x, y + (PopupPresetRowHeight - rowH) / 2, w, rowH);
      dc.DrawRectangle(isSelected ? _accentBrush : _surfaceBrush, null, rect, 6, 6);
      dc.DrawText(t, new Point(x + PopupPresetPillPad, y + (PopupPresetRowHeight - t.Height) / 2));
      // Pills are separated by the same 8 used for their inner padding.
      x += w + PopupPresetPillPad;
    }
  }

  /// <summary>Total vertical space the preset-pill block occupies (0 when there are no presets),
  /// including wrapping: as many *PopupPresetRowHeight*-tall rows as needed to fit every pill.</summary>
  private double PresetBlockHeight()
  {
    // Repeats the wrap rule from DrawPresetPills to count rows without drawing. Two rows give 80,
    // and MeasureOverride, Draw and OnPointerPressed all rely on this figure.
    if (VM.PresetNames.Count == 0) return 0;

    var x = PopupPad;
    var rows = 1;
    var rightLimit = PopupCardWidth - PopupPad;

    const double fontSize = 13;

    foreach (var name in VM.PresetNames)
    {
      var t = Text(name, fontSize, _subTextBrush);
      var wDefault = t.Width + PopupPresetPillPad * 2;

      var w = wDefault;
      if (x > PopupPad && x + w > rightLimit)
      {
        x = PopupPad;
        rows++;
      }
      x += w + PopupPresetPillPad;
    }
    return rows * PopupPresetRowHeight;
  }

  private void DrawSlider(DrawingContext dc, double x, double y, float value, MacroDescriptor macro)
  {
    var rangeLabel = macro.FormatDisplay(value);
    var trackY = y + 16;
    var trackRect = new Rect(x, trackY, PopupSliderWidth, PopupSliderHeight);
    dc.DrawRectangle(_borderBrush, null, trackRect, 3, 3);

    // The fill width scales the raw value by the track width, so 0.25 gives 60 of 240. The thumb
    // is centred at the fill's end, halfway down the 12-high track.
    var fillW = PopupSliderWidth * value;
    var fillRect = new Rect(x, trackY, fillW, PopupSliderHeight);
    dc.DrawRectangle(_accentBrush, null, fillRect, 3, 3);

    var thumbX = x + fillW;
    dc.DrawEllipse(_accentBrush, null, new Point(thumbX, trackY + 6), 7, 7);

    var labelText = Text($"{macro.Label}  {rangeLabel}", 13, _subTextBrush);
    dc.DrawText(labelText, new Point(x, y + 36));
  }

  private void DrawToggle(DrawingContext dc, double x, double y, float value, MacroDescriptor macro)
  {
    // Values above 0.5 count as on. The left segment and first label mean off, the right segment
    // and second label mean on, and at most two labels are drawn.
    var isOn = value > 0.5f;
    var labels = macro.ToggleLabels ?? new[] { "Off", "On" };

    var bgRect = new Rect(x, y + 4, PopupToggleWidth, PopupToggleHeight);
    dc.DrawRectangle(_surfaceBrush, _borderPen, bgRect, 4, 4);

    var segW = PopupToggleWidth / 2;
    var activeX = isOn ? segW : 0;
    var activeRect = new Rect(x + activeX, y + 4, segW, PopupToggleHeight);
    dc.DrawRectangle(_accentBrush, null, activeRect, 4, 4);

    for (int i = 0; i < 2 && i < labels.Length; i++)
    {
      var isActive = i == (isOn ? 1 : 0);
      var t = Text(labels[i], 13, isActive ? _headerBrush : _subTextBrush);
      dc.DrawText(t, new Point(x + i * segW + (segW - t.Width) / 2, y + 4 + (PopupToggleHeight - t.Height) / 2));
    }
  }

  /// <summary>
  /// Finds a macro's left edge by adding up the widths of the visible grid macros before it, using
  /// the same widths as DrawMacros. Selectors and hidden or advanced macros add nothing. Slider
  /// drags use this edge as the track start.
  /// </summary>
  private double GetMacroX(int index)
  {
    var x = PopupPad;
    for (int i = 0; i < index; i++)
    {
      if (!IsGridMacro(i)) continue;
      x += VM.Macros[i].Kind switch
      {
        MacroKind.Knob => PopupKnobRadius * 2 + PopupMacroGap,
        MacroKind.Slider => PopupSliderWidth + 44,
        MacroKind.Toggle => PopupToggleWidth + PopupMacroGap,
        _ => 0
      };
    }
    return x;
  }

  private void HandleMacroPress(Point pos, double macroY, PointerPressedEventArgs e)
  {
    var x = PopupPad;
    for (int i = 0; i < VM.Macros.Count; i++)
    {
      var macro = VM.Macros[i];
      if (!IsGridMacro(i)) continue;

      // Each hit zone includes the gap after the control, so clicks in that gap still reach the
      // control on its left.
      double w = macro.Kind switch
      {
        MacroKind.Knob => PopupKnobRadius * 2 + PopupMacroGap,
        MacroKind.Slider => PopupSliderWidth + 44,
        MacroKind.Toggle => PopupToggleWidth + PopupMacroGap,
        // Selectors are drawn (and hit-tested) by DrawSelectors/HandleSelectorPress before any
        // of these code paths run — they aren't part of this left-to-right layout.
        _ => 0
      };
      if (pos.X >= x && pos.X < x + w)
      {
        // Toggles flip at once between 0 and 1 using the same 0.5 threshold as DrawToggle.
        if (macro.Kind == MacroKind.Toggle)
        {
          var cur = VM.GetMacro(i);
          VM.SetMacro(i, cur > 0.5f ? 0f : 1f);
          ParameterChanged?.Invoke();
        }
        else
        {
          // Knobs and sliders begin a drag. Capturing the pointer keeps move and release events
          // coming here while the pointer is outside the card.
          _dragMacroIndex = i;
          _dragStartY = pos.Y;
          _dragStartValue = VM.GetMacro(i);
          e.Pointer.Capture(this);
        }
        e.Handled = true;
        return;
      }
      x += w;
    }
  }

  /// <summary>
  /// Repeats the wrap and pill geometry from DrawPresetPills, so a click maps to the same pill
  /// rectangle that was drawn.
  /// </summary>
  private void HandlePresetClick(Point pos, double top)
  {
    var x = PopupPad;
    var y = top;
    var rowH = PopupSelectorHeight;
    var pillH = PopupPresetRowHeight;
    var rightLimit = PopupCardWidth - PopupPad;

    const double fontSize = 13;

    foreach (var name in VM.PresetNames)
    {
      var t = Text(name, fontSize, _subTextBrush);
      var w = t.Width + PopupPresetPillPad * 2;

      if (x > PopupPad && x + w > rightLimit)
      {
        x = PopupPad;
        y += pillH;
      }

      var rect = new Rect(x, y + (pillH - rowH) / 2, w, rowH);
      if (rect.Contains(pos))
      {
        // Picking a preset also turns on a disabled effect, so the preset can be heard straight
        // away.
        VM.ApplyPreset(name);
        if (!VM.Enabled) VM.Enabled = true;
        ParameterChanged?.Invoke();
        return;
      }
      x += w + PopupPresetPillPad;
    }
  }
}
