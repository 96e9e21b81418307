/*
 * Shows a header above content in a fixed-width side panel that can collapse to just its toggle
 * button. The toggle's Toggled event drives IsCollapsed. IsCollapsed syncs the arrow back, hides
 * the title, header extras and content, resizes the panel and raises CollapsedChanged. Expanding
 * restores the remembered width.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Tortarix.UI.Core.Theme;
using System;
using System.Collections.Generic;

namespace Tortarix.UI.Core.Controls;

/// <summary>
/// A side panel with a title header, a collapse toggle button, and content.
/// </summary>
internal sealed class ToggleablePanel : DockPanel
{
    private readonly Control _content;
    private readonly StackPanel _headerRow;
    private readonly TextBlock _title;
    private readonly PanelToggleButton _toggle;
    private bool _collapsed;
    private double _expandedWidth;
    public Action<bool>? CollapsedChanged;

    public ToggleablePanel(string title, Control content, double expandedWidth = 340)
    {
        _content = content;
        _expandedWidth = expandedWidth;
        Width = expandedWidth;

        _toggle = new PanelToggleButton();
        // By the time a press sets IsCollapsed, the button already holds the new state, so the
        // setter's write to Expanded returns early and no loop forms.
        _toggle.Toggled += expanded => IsCollapsed = !expanded;

        _title = KiwiStyle.SectionHeader(title);
        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.Margin = new Thickness(12, 0, 8, 0);

        // Extra controls slot
        _headerRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 4) };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(_toggle, Dock.Right);
        DockPanel.SetDock(_title, Dock.Left);
        header.Children.Add(_toggle);
        header.Children.Add(_title);
        // Because it is added last, the extras row takes the header space between title and toggle
        // and right-aligns within it; the content, added after the header, likewise fills the
        // panel below.
        header.Children.Add(_headerRow);
        DockPanel.SetDock(header, Dock.Top);

        Children.Add(header);
        Children.Add(_content);
    }

    /// <summary>Expanded width.</summary>
    public double ExpandedWidth
    {
        get => _expandedWidth;
        // While collapsed the new width is only stored, and it is applied on the next expand.
        set { _expandedWidth = value; if (!_collapsed) Width = value; }
    }

    public bool IsCollapsed
    {
        get => _collapsed;
        set
        {
            if (_collapsed == value) return;
            _collapsed = value;
            _toggle.Expanded = !value;
            ApplyCollapsedState();
            CollapsedChanged?.Invoke(value);
        }
    }

    /// <summary>Add an extra interactive control to the header row (e.g. a sort dropdown).</summary>
    public void AddHeaderExtra(Control control)
    {
        _headerExtras.Add(control);
        _headerRow.Children.Add(control);
    }

    private readonly List<Control> _headerExtras = new();

    private void ApplyCollapsedState()
    {
        // When collapsed, shrink to just the toggle button; hide everything else
        Width = _collapsed
            ? (_toggle.Bounds.Width > 0 ? _toggle.Bounds.Width + 8 : 36)
            : _expandedWidth;

        _title.IsVisible   = !_collapsed;
        _content.IsVisible = !_collapsed;
        _headerRow.IsVisible = !_collapsed;
    }
}
