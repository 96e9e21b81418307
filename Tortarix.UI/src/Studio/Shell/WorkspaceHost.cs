using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Tortarix.UI.Studio.Shell;

/// <summary>
/// Renders all registered tab contents simultaneously, toggling
/// IsVisible to switch between them. All tabs share the same Bounds,
/// so switching costs exactly one render pass — zero data loading.
/// </summary>
public sealed class WorkspaceHost : Panel
{
    private int _activeIndex;
    private readonly List<Control> _tabs = new();

    public WorkspaceHost()
    {
        // Every tab is arranged at full size, so clipping keeps oversized content from drawing
        // outside the host.
        ClipToBounds = true;
    }

    public int ActiveTabIndex
    {
        get => _activeIndex;
        set
        {
            // Out-of-range and unchanged indices are ignored, and the event does not fire for
            // them.
            if (value == _activeIndex || value < 0 || value >= _tabs.Count)
                return;

            _tabs[_activeIndex].IsVisible = false;
            _activeIndex = value;
            _tabs[_activeIndex].IsVisible = true;
            // Only a real change raises the event, after visibility has been swapped.
            ActiveTabChanged?.Invoke(value);
        }
    }

    public event Action<int>? ActiveTabChanged;

    public void AddTab(Control content)
    {
        bool isFirst = _tabs.Count == 0;
        // Only the first tab added starts visible. Later tabs stay hidden until selected.
        content.IsVisible = isFirst;
        _tabs.Add(content);
        Children.Add(content);

        if (isFirst)
            _activeIndex = 0;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Each child gets the full available space. Only the active one is visible.
        var bounds = new Rect(finalSize);
        // Hidden tabs are arranged too, so they already have their size when they become visible.
        foreach (var child in _tabs)
            child.Arrange(bounds);

        return finalSize;
    }
}
