/*
 * Lays out a horizontal row of flat buttons, one per item passed to SetItems, and tracks which one
 * is selected. A click goes through SelectedIndex, which repaints every button and raises
 * SelectionChanged. The selected button gets an accent background with background-coloured text;
 * the others get a surface background with secondary text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;
using System;
using System.Collections.Generic;

namespace Tortarix.UI.Core.Controls;

/// <summary>
/// A segmented pill-style toggle group of labelled buttons.
/// Exactly one item is active at a time.
/// </summary>
internal sealed class KiwiToggleGroup : StackPanel
{
    private readonly List<Button> _buttons = new();
    private int _selectedIndex;

    public KiwiToggleGroup()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 2;
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Out-of-range indexes, including every index while the group is empty, and
            // reselecting the current item are ignored, so SelectionChanged fires only on a real
            // change.
            if (value < 0 || value >= _buttons.Count) return;
            if (_selectedIndex == value) return;
            _selectedIndex = value;
            UpdateVisuals();
            SelectionChanged?.Invoke(value);
        }
    }

    public Action<int>? SelectionChanged;

    public void SetItems(params string[] items)
    {
        _buttons.Clear();
        Children.Clear();
        // Replacing the items resets the selection to the first button without raising
        // SelectionChanged.
        _selectedIndex = 0;

        for (int i = 0; i < items.Length; i++)
        {
            // Copied per iteration so each click handler selects its own index rather than the
            // loop variable's final value.
            int index = i;
            var btn = new Button
            {
                Content    = items[i],
                FontSize   = 13,
                Padding    = new Thickness(12, 4),
                CornerRadius = new CornerRadius(8),
                Focusable  = false,
                Cursor     = new Cursor(StandardCursorType.Hand),
                BorderThickness = new Thickness(0)
            };
            btn.Click += (_, _) => SelectedIndex = index;
            _buttons.Add(btn);
            Children.Add(btn);
        }

        UpdateVisuals();
    }

    private void UpdateVisuals()
    {
        for (int i = 0; i < _buttons.Count; i++)
        {
            bool selected = i == _selectedIndex;
            _buttons[i].Background = KiwiStyle.MakeBrush(selected ? KiwiPalette.Active.Accent : KiwiPalette.Active.Surface);
            _buttons[i].Foreground = KiwiStyle.MakeBrush(selected ? KiwiPalette.Active.Bg : KiwiPalette.Active.TextSecondary);
        }
    }
}
