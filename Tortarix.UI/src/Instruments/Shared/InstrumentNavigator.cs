/*
 * Builds a popup for choosing an instrument for a track. The popup has a search box, a row of
 * format filter buttons, a left column of recent and favorite instruments, and a right column of
 * section cards with jump chips. Every rebuild goes through Refresh. It clears all lists, applies
 * the format filter, the track-type compatibility set and the search text, then adds rows in a
 * fixed order. Rows register in _selectableItems as they are created, so creation order is
 * keyboard order. Choosing a row raises InstrumentSelected, or RecentSelected with the saved state
 * bytes. The constructor only builds the layout; the lists stay empty until OnOpened, a text
 * change, a filter click or a TrackType change calls Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Song.Mix;
using Tortarix.UI.Studio.Startup;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Derives from Border, so the whole popup is one bordered element whose Child is the docked layout
/// assembled in the constructor.
/// </summary>
internal sealed class InstrumentNavigator : Border
{
    // Fixed logical width and maximum height, so the popup has a stable footprint across
    // different left-column content.
    private const double PopupWidth = 820;
    private const double PopupMaxHeight = 680;
    /// <summary>
    /// Fixed width of the Recent/Favorites column; the grid's first Auto column takes exactly this
    /// size.
    /// </summary>
    private const double LeftColumnWidth = 280;

    /// <summary>
    /// Kept as a field so Refresh can dim it and turn off hit testing while search text is present.
    /// </summary>
    private readonly Border _leftColumn;

    private readonly StackPanel _recentList;
    private readonly StackPanel _favoritesList;
    private readonly TextBox _searchBox;
    private readonly StackPanel _filterBar;
    private readonly ScrollViewer _sectionScroll;
    private readonly StackPanel _sectionList;
    private readonly WrapPanel _jumpChips;
    private readonly Grid _columnsGrid;
    /// <summary>
    /// Maps a section key to its rendered card so SelectById can scroll to it. It is refilled only
    /// by PopulateSections, so it stays empty while a search is showing results.
    /// </summary>
    private readonly Dictionary<string, Control> _sectionTargets = new();

    private readonly IInstrumentLibrary _instrumentLibrary;
    /// <summary>
    /// Null means "All"; otherwise only instruments of this format reach any list, recents
    /// included.
    /// </summary>
    private InstrumentFormatType? _formatFilter;
    private TrackType _trackType;

    // The single confirm-state model. All confirm paths (mouse pressed on an item,
    // Enter from the search box) funnel through InstrumentSelected exactly once. There is no
    // focus-follows-confirm; the search box retains keyboard focus throughout, so Up/Down/Enter
    // navigate from the search box at any time.
    private readonly List<SelectableItem> _selectableItems = new();
    /// <summary>
    /// Index into _selectableItems, or -1 when nothing is highlighted; Refresh resets it to -1
    /// before rebuilding.
    /// </summary>
    private int _highlightIndex = -1;

    /// <summary>
    /// Row is the border that gets the highlight background; Confirm is what Enter runs for that
    /// row.
    /// </summary>
    private sealed record SelectableItem(Border Row, Action Confirm);

    /// <summary>
    /// Only lays out controls and hooks events. No catalog data is read here; the first Refresh
    /// happens in OnOpened or on the first event that triggers one.
    /// </summary>
    public InstrumentNavigator(
        IInstrumentLibrary instrumentLibrary,
        TrackType trackType)
    {
        _instrumentLibrary = instrumentLibrary;
        _trackType = trackType;
        Background = KiwiBackgrounds.SkinTile;
        BorderBrush = Brush.Parse(KiwiPalette.Active.Border);
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(12);
        Width = PopupWidth;
        MaxHeight = PopupMaxHeight;

        _searchBox = new TextBox
        {
            PlaceholderText = "Search instruments…",
            FontSize = 13,
            Background = Brush.Parse(KiwiPalette.Active.Surface),
            Foreground = Brush.Parse(KiwiPalette.Active.TextPrimary),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 8)
        };
        // Each text change rebuilds every list from scratch, which also resets the highlight.
        _searchBox.TextChanged += (_, _) => Refresh();
        // Up, Down and Enter drive the shared highlight while the search box keeps focus; other
        // keys are not handled here.
        _searchBox.KeyDown += OnSearchKeyDown;

        _filterBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // _formatFilter is still null at this point, so only the "All" button is created with the
        // accent background.
        _filterBar.Children.Add(MakeFilterButton("All", null));
        _filterBar.Children.Add(MakeFilterButton("SFZ", InstrumentFormatType.Sfz));
        _filterBar.Children.Add(MakeFilterButton("VST3", InstrumentFormatType.Vst));
        _filterBar.Children.Add(MakeFilterButton("Synth", InstrumentFormatType.Synth));

        _recentList = new StackPanel { Spacing = 2 };
        _favoritesList = new StackPanel { Spacing = 2 };

        var recentScroll = new ScrollViewer
        {
            Content = _recentList,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        var favoritesScroll = new ScrollViewer
        {
            Content = _favoritesList,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        // Left column is a discovery aid, not the search target, so it is disabled while a
        // search is active — otherwise clicking into it would retarget keyboard navigation
        // away from the search box's confirm path. Disabling (rather than filtering) stops
        // users from treating it as a second list; the active text is shown in the search
        // box above.
        var favoritesColumn = new Grid { RowDefinitions = new RowDefinitions("*,8,*") };
        // The header docks to the top and the scroll viewer, added last, fills the rest of the
        // card. The same pattern is repeated for Favorites. The "*,8,*" rows give Recent and
        // Favorites equal halves with an 8-pixel gap.
        var recentDock = new DockPanel { LastChildFill = true };
        var recentHeader = KiwiStyle.SectionHeader("↻ Recent");
        DockPanel.SetDock(recentHeader, Dock.Top);
        recentDock.Children.Add(recentHeader);
        recentDock.Children.Add(recentScroll);
        var recentCard = MakeSectionCard(recentDock);
        Grid.SetRow(recentCard, 0);
        favoritesColumn.Children.Add(recentCard);

        var favoritesDock = new DockPanel { LastChildFill = true };
        var favoritesHeader = KiwiStyle.SectionHeader("★ Favorites");
        DockPanel.SetDock(favoritesHeader, Dock.Top);
        favoritesDock.Children.Add(favoritesHeader);
        favoritesDock.Children.Add(favoritesScroll);
        var favoritesCard = MakeSectionCard(favoritesDock);
        Grid.SetRow(favoritesCard, 2);
        favoritesColumn.Children.Add(favoritesCard);

        // Wrapped in its own Border so Refresh can change opacity and hit testing on the whole
        // column at once.
        _leftColumn = new Border { Width = LeftColumnWidth, Child = favoritesColumn };

        // Holds one chip per rendered matched section; Refresh clears it together with the section
        // list.
        _jumpChips = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        _sectionList = new StackPanel { Spacing = 8 };
        _sectionScroll = new ScrollViewer
        {
            Content = _sectionList,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        // The right column is a small jump-chips row hugging the top of the scroll area,
        // then the existing ScrollViewer fills the rest. Chips for hidden sections are
        // dropped entirely at populate time rather than disabled.
        var rightColumn = new DockPanel { LastChildFill = true };
        // Docked first so the chips sit above the scroll viewer, which takes the remaining height
        // as the last child.
        DockPanel.SetDock(_jumpChips, Dock.Top);
        rightColumn.Children.Add(_jumpChips);
        rightColumn.Children.Add(_sectionScroll);

        // Column separator: thin line between the favorites column and the section list.
        // Kept as a separate child rather than embedding the border in the favorites Border
        // so the column's width and scroll viewport are unaffected.
        var divider = new Border
        {
            Width = 1,
            Background = Brush.Parse(KiwiPalette.Active.Border),
            Margin = new Thickness(8, 0)
        };

        // Left is fixed at 280 and the divider takes 1 plus 8 on each side. The right column gets
        // the rest: 820 minus 2 of border and 24 of padding leaves 794, minus 280 and 17, which is
        // 497 wide.
        _columnsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*")
        };
        Grid.SetColumn(_leftColumn, 0);
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(rightColumn, 2);
        _columnsGrid.Children.Add(_leftColumn);
        _columnsGrid.Children.Add(divider);
        _columnsGrid.Children.Add(rightColumn);

        var root = new DockPanel
        {
            LastChildFill = true
        };
        // Search box and filter bar dock to the top in the order they are added; the columns grid
        // is added last and fills the remaining height.
        DockPanel.SetDock(_searchBox, Dock.Top);
        DockPanel.SetDock(_filterBar, Dock.Top);
        root.Children.Add(_searchBox);
        root.Children.Add(_filterBar);
        root.Children.Add(_columnsGrid);

        Child = root;
    }

    /// <summary>
    /// Marking the event handled keeps these keys from bubbling further once they have moved or
    /// confirmed the highlight.
    /// </summary>
    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                MoveHighlight(-1);
                e.Handled = true;
                break;
            case Key.Down:
                MoveHighlight(1);
                e.Handled = true;
                break;
            case Key.Enter:
                ConfirmHighlighted();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Does nothing when no row is highlighted, for example when the lists are empty or only
    /// empty-state messages are shown.
    /// </summary>
    private void ConfirmHighlighted()
    {
        if (_highlightIndex < 0 || _highlightIndex >= _selectableItems.Count)
        {
            return;
        }

        _selectableItems[_highlightIndex].Confirm();
    }

    /// <summary>
    /// Externally driven track-type change (e.g. when a track is added and the
    /// navigator is still mounted). Resorts sections and rebuilds the row list
    /// without reconstructing the search box.
    /// </summary>
    public TrackType TrackType
    {
        // The setter always calls Refresh, even when the value is unchanged, so section order and
        // the compatibility split are recomputed.
        get => _trackType;
        set
        {
            _trackType = value;
            Refresh();
        }
    }

    /// <summary>
    /// Lets the host put focus in the search box, where the key handler for Up, Down and Enter is
    /// attached.
    /// </summary>
    public void FocusSearch()
    {
        _searchBox.Focus();
    }

    /// <summary>
    /// Raised for catalog rows, from favorites, sections, search results or the Other expander.
    /// </summary>
    public event Action<InstrumentInfo>? InstrumentSelected;
    /// <summary>
    /// Raised for recent rows, together with the state bytes RecentInstrumentStore.DecompressState
    /// returns for that entry.
    /// </summary>
    public event Action<InstrumentInfo, byte[]>? RecentSelected;

    /// <summary>
    /// Clears any previous search so the popup reopens on the default view. The explicit Refresh
    /// then guarantees a rebuild even if setting the text raised no TextChanged.
    /// </summary>
    public void OnOpened()
    {
        _searchBox.Text = "";
        Refresh();
    }

    /// <summary>
    /// Scrolls the section whose key matches the supplied instrument's
    /// <see cref="InstrumentSections.KeyFor"/> into view. No-op when the id is
    /// null, unknown, or its section is not currently rendered (filter active or
    /// the track type does not include it).
    /// </summary>
    public void SelectById(string? instrumentId)
    {
        // A null id returns before the library is queried.
        if (instrumentId is null)
        {
            return;
        }
        // Looks the id up in the full library, not the format-filtered list, so the section key is
        // found even when a filter hides that instrument.
        var inst = _instrumentLibrary.GetAll().FirstOrDefault(i => i.Id == instrumentId);
        if (inst is null)
        {
            return;
        }
        // _sectionTargets holds only sections rendered by the last Refresh, so nothing scrolls
        // during a search or for sections inside the Other expander.
        if (_sectionTargets.TryGetValue(InstrumentSections.KeyFor(inst), out var target))
        {
            target.BringIntoView();
        }
    }

    /// <summary>
    /// Adds one selectable instrument row with a favorite toggle to <paramref name="container"/>.
    /// Dimmed rows are drawn at reduced opacity.
    /// </summary>
    private void AddInstrumentItem(Panel container, InstrumentInfo inst, HashSet<string> favoriteIds, bool dimmed = false)
    {
        // favoriteIds is the set built once per Refresh, so each row's star reflects the store as
        // it was at that rebuild.
        var isFavorite = favoriteIds.Contains(inst.Id);
        // Only VST instruments pass a plugin name to the favorite store; for every other format it
        // is null.
        string? pluginName = inst.FormatType == InstrumentFormatType.Vst
            ? inst.Name
            : null;

        // Not focusable, so clicking the star leaves keyboard focus in the search box.
        var favoriteStar = new Button
        {
            Content = isFavorite ? "★" : "☆",
            FontSize = 13,
            Padding = new Thickness(2),
            Background = Brushes.Transparent,
            Foreground = Brush.Parse(isFavorite
                ? KiwiPalette.Active.Neutral
                : KiwiPalette.Active.TextSecondary),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            MinWidth = 24,
            MinHeight = 24,
            Focusable = false
        };
        ToolTip.SetTip(favoriteStar, isFavorite ? "Remove from favorites" : "Add to favorites");
        // Toggling rebuilds the whole popup, so the star glyph, its tooltip and the Favorites list
        // all update together. The rebuild also resets the highlight.
        favoriteStar.Click += (_, e) =>
        {
            FavoriteInstrumentStore.Toggle(inst.Id, inst.Name, pluginName);
            Refresh();
            e.Handled = true;
        };

        // Appends a format tag only for VST and Synth, e.g. an instrument named "Pad" of format
        // Synth shows as "Pad [Synth]".
        var nameBlock = new TextBlock
        {
            Text = inst.Name + inst.FormatType switch
            {
                InstrumentFormatType.Vst => " [VST3]",
                InstrumentFormatType.Synth => " [Synth]",
                _ => ""
            },
            FontSize = 13,
            Foreground = Brush.Parse(KiwiPalette.Active.TextPrimary),
            VerticalAlignment = VerticalAlignment.Center
        };
        var vendorBlock = new TextBlock
        {
            Text = inst.Vendor,
            FontSize = 11,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            VerticalAlignment = VerticalAlignment.Center
        };
        var textStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(nameBlock);
        // The vendor line is left out when empty or equal to "Tortarix", so those rows show a
        // single line.
        if (!string.IsNullOrEmpty(inst.Vendor) && inst.Vendor != "Tortarix")
        {
            textStack.Children.Add(vendorBlock);
        }

        var contentRow = new DockPanel { LastChildFill = true };
        // The star docks to the right before the text is added, so the text stack, as the last
        // child, fills the remaining width.
        DockPanel.SetDock(favoriteStar, Dock.Right);
        contentRow.Children.Add(favoriteStar);
        contentRow.Children.Add(textStack);

        var itemBorder = new Border
        {
            Child = contentRow,
            Padding = new Thickness(8, 4),
            CornerRadius = new CornerRadius(6),
            Opacity = dimmed ? 0.6 : 1.0,
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent
        };

        // Captures the row's position before adding it. The index stays valid until the next
        // Refresh clears _selectableItems.
        var itemIndex = _selectableItems.Count;
        _selectableItems.Add(new SelectableItem(itemBorder, () =>
        {
            InstrumentSelected?.Invoke(inst);
        }));

        // Hovering moves the shared highlight, so a following Enter or arrow key continues from
        // the hovered row.
        itemBorder.PointerEntered += (_, _) => SetHighlight(itemIndex);
        // Only the background is cleared on exit; _highlightIndex keeps this row, so Enter still
        // confirms it after the pointer leaves.
        itemBorder.PointerExited += (_, _) =>
        {
            if (_highlightIndex == itemIndex)
            {
                itemBorder.Background = Brushes.Transparent;
            }
        };
        // Only a left press confirms. The e.Source check keeps presses reported from the star
        // button from also selecting the row.
        itemBorder.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(itemBorder).Properties.IsLeftButtonPressed
                && e.Source is not Button)
            {
                InstrumentSelected?.Invoke(inst);
                e.Handled = true;
            }
        };

        container.Children.Add(itemBorder);
    }

    /// <summary>
    /// Clamps instead of wrapping. With 5 rows, Down from index 4 gives 5, which is clamped to 4;
    /// Up from -1 gives -2, which is clamped to 0.
    /// </summary>
    private void MoveHighlight(int delta)
    {
        if (_selectableItems.Count == 0)
        {
            return;
        }

        var next = _highlightIndex + delta;
        if (next < 0)
        {
            next = 0;
        }
        if (next >= _selectableItems.Count)
        {
            next = _selectableItems.Count - 1;
        }

        SetHighlight(next);
    }

    /// <summary>
    /// Paints the old row transparent and the new one raised, then scrolls the new row into view.
    /// An out-of-range index just records the value without painting anything.
    /// </summary>
    private void SetHighlight(int index)
    {
        if (index == _highlightIndex)
        {
            return;
        }

        if (_highlightIndex >= 0 && _highlightIndex < _selectableItems.Count)
        {
            _selectableItems[_highlightIndex].Row.Background = Brushes.Transparent;
        }

        _highlightIndex = index;

        if (index >= 0 && index < _selectableItems.Count)
        {
            _selectableItems[index].Row.Background = Brush.Parse(KiwiPalette.Active.SurfaceRaised);
            _selectableItems[index].Row.BringIntoView();
        }
    }

    /// <summary>
    /// The initial background compares against _formatFilter at creation time, which is null while
    /// the constructor builds the bar.
    /// </summary>
    private Button MakeFilterButton(string label, InstrumentFormatType? format)
    {
        var button = new Button
        {
            Content = label,
            FontSize = 11,
            Padding = new Thickness(8, 3),
            CornerRadius = new CornerRadius(8),
            Background = Brush.Parse(_formatFilter == format
                ? KiwiPalette.Active.Accent
                : KiwiPalette.Active.Surface),
            Foreground = Brush.Parse(KiwiPalette.Active.TextPrimary),
            Focusable = false
        };
        button.Click += (_, _) =>
        {
            _formatFilter = format;
            // Buttons are matched by their label text, so the labels in the filter bar must be
            // distinct for exactly one button to stay accented.
            foreach (var child in _filterBar.Children)
            {
                if (child is Button b)
                {
                    var bLabel = b.Content?.ToString();
                    b.Background = Brush.Parse(bLabel == label
                        ? KiwiPalette.Active.Accent
                        : KiwiPalette.Active.Surface);
                }
            }
            Refresh();
        };
        return button;
    }

    /// <summary>
    /// Clearing _selectableItems and resetting the index first means every row created below gets a
    /// fresh index starting at 0.
    /// </summary>
    private void Refresh()
    {
        _recentList.Children.Clear();
        _favoritesList.Children.Clear();
        _sectionList.Children.Clear();
        _jumpChips.Children.Clear();
        _sectionTargets.Clear();
        _selectableItems.Clear();
        _highlightIndex = -1;

        var all = _instrumentLibrary.GetAll();
        // Trimmed, so text made only of spaces counts as no search.
        var searchText = _searchBox.Text?.Trim() ?? "";
        // Filtering here restricts everything built below, including recents, favorites and search
        // results.
        if (_formatFilter is { } fmt)
        {
            all = all.Where(i => i.FormatType == fmt).ToList();
        }

        // Built once per rebuild and passed to every row, so star states are consistent within one
        // Refresh.
        var favoriteIds = new HashSet<string>(
            FavoriteInstrumentStore.Load().Select(f => f.InstrumentId));

        var orderedSections = InstrumentSections.OrderedFor(_trackType);
        // Only Item1 of the compatibility result is used; its section keys decide which sections
        // count as matched.
        var allowed = InstrumentCompatibility.Filter(_trackType, all).Item1;

        // Sections matched by the current compatibility set. chips and the main
        // section list both filter through this set; the "Other instruments"
        // expander shows the complement.
        var matchedSections = new HashSet<string>(
            allowed.Select(InstrumentSections.KeyFor));

        // Keeps store order. An entry is dropped when its id is missing from the format-filtered
        // list or its section is not in the matched set.
        var validRecents = RecentInstrumentStore.Load()
            .Select(r => (Recent: r, Info: all.FirstOrDefault(i => i.Id == r.InstrumentId)))
            .Where(x => x.Info is not null && matchedSections.Contains(InstrumentSections.KeyFor(x.Info!)))
            .Select(x => (x.Recent, Info: x.Info!))
            .ToList();

        // When this is true, the left column is still populated below but stays dimmed and ignores
        // the pointer.
        var hasSearch = searchText.Length > 0;

        // Dim the left column (Recent / Favorites) and stop it taking clicks while a
        // search is active.
        _leftColumn.Opacity = hasSearch ? 0.4 : 1.0;
        _leftColumn.IsHitTestVisible = !hasSearch;

        // Population order defines keyboard order: recent rows take the lowest indices, then
        // favorites, then results or sections. Without a search, highlight 0 is therefore the
        // first recent row when there is one; during a search the first result is highlighted.
        if (hasSearch)
        {
            // Recents and favorites are still added first, so they keep the lowest indices and Up
            // from the first result reaches them.
            PopulateRecent(validRecents);
            PopulateFavorites(all, favoriteIds);
            // Remembers where search rows begin, so the highlight starts on the first result
            // rather than on a recent or favorite row.
            var firstResultIndex = _selectableItems.Count;
            PopulateSearchResults(all, searchText, favoriteIds);
            if (_selectableItems.Count > firstResultIndex)
            {
                SetHighlight(firstResultIndex);
            }
            return;
        }

        PopulateRecent(validRecents);
        PopulateFavorites(all, favoriteIds);
        PopulateSections(all, favoriteIds, orderedSections, matchedSections);
        if (_selectableItems.Count > 0)
        {
            SetHighlight(0);
        }
    }

    /// <summary>
    /// An empty list gets a message instead of rows; messages are not selectable, so they never
    /// take a keyboard index.
    /// </summary>
    private void PopulateRecent(IReadOnlyList<(RecentInstrument Recent, InstrumentInfo Info)> recentEntries)
    {
        if (recentEntries.Count == 0)
        {
            _recentList.Children.Add(EmptyMessage("No recent instruments yet.\nPick one to start."));
            return;
        }
        foreach (var (recent, info) in recentEntries)
        {
            AddRecentItem(recent, info);
        }
    }

    /// <summary>
    /// Filters only by favorite ids and the format filter, not by track compatibility, and sorts by
    /// name.
    /// </summary>
    private void PopulateFavorites(IReadOnlyList<InstrumentInfo> all, HashSet<string> favoriteIds)
    {
        var favoriteMatches = all
            .Where(i => favoriteIds.Contains(i.Id))
            .OrderBy(i => i.Name)
            .ToList();
        if (favoriteMatches.Count == 0)
        {
            _favoritesList.Children.Add(EmptyMessage(
                "No favorites yet.\nClick ☆ on any instrument to add it."));
            return;
        }
        foreach (var inst in favoriteMatches)
        {
            AddInstrumentItem(_favoritesList, inst, favoriteIds);
        }
    }

    /// <summary>
    /// Matched sections are rendered as cards with jump chips; unmatched sections that have entries
    /// go into one collapsed expander at the end.
    /// </summary>
    private void PopulateSections(
        IReadOnlyList<InstrumentInfo> all,
        HashSet<string> favoriteIds,
        IReadOnlyList<string> orderedSections,
        HashSet<string> matchedSections)
    {
        // Where keeps the order from OrderedFor, so the track type decides card order.
        var matchedOrdered = orderedSections.Where(matchedSections.Contains).ToList();
        var unmatchedOrdered = orderedSections.Where(key => !matchedSections.Contains(key)).ToList();
        foreach (var key in matchedOrdered)
        {
            // A matched key with no instruments in the filtered list produces no card, no chip and
            // no target.
            var itemsInSection = all.Where(i => InstrumentSections.KeyFor(i) == key).ToList();
            if (itemsInSection.Count == 0)
            {
                continue;
            }
            var label = InstrumentSections.LabelFor(key);
            var sectionPanel = new StackPanel { Spacing = 2 };
            sectionPanel.Children.Add(KiwiStyle.SectionHeader(label));
            foreach (var inst in itemsInSection.OrderBy(i => i.Name))
            {
                AddInstrumentItem(sectionPanel, inst, favoriteIds);
            }
            var card = MakeSectionCard(sectionPanel);
            _sectionList.Children.Add(card);
            // Registers the card for SelectById and gives the chip the same card to scroll to.
            _sectionTargets[key] = card;
            _jumpChips.Children.Add(MakeJumpChip(label, card));
        }

        // Single collapsed "Other instruments" expander soaks up every section that
        // has at least one catalog entry but didn't make the compatibility `allowed`
        // set. Collapsed by default, header reads "▸ Other instruments"; expanded
        // rows keep their own section header label.
        var unmatchedWithItems = unmatchedOrdered
            .Where(key => all.Any(i => InstrumentSections.KeyFor(i) == key))
            .ToList();
        // Unmatched keys are checked against the format-filtered list, so the expander appears
        // only when at least one such instrument survives the filter.
        if (unmatchedWithItems.Count > 0)
        {
            _sectionList.Children.Add(BuildOtherSectionsExpander(
                all, favoriteIds, unmatchedWithItems));
        }

        // The message appears only when no matched section produced a card and no expander was
        // added.
        if (_sectionList.Children.Count == 0)
        {
            _sectionList.Children.Add(EmptyMessage("No instruments available for this track type."));
        }
    }

    /// <summary>
    /// Searches the format-filtered list without the compatibility set, so incompatible instruments
    /// can appear. All matches go into one card with no headers, chips or targets.
    /// </summary>
    private void PopulateSearchResults(
        IReadOnlyList<InstrumentInfo> all,
        string searchText,
        HashSet<string> favoriteIds)
    {
        var matches = all
            .Where(i => MatchesSearch(i, searchText))
            .OrderBy(i => i.Name)
            .ToList();
        if (matches.Count == 0)
        {
            _sectionList.Children.Add(EmptyMessage("No instruments match that search."));
            return;
        }

        var searchPanel = new StackPanel { Spacing = 2 };
        foreach (var inst in matches)
        {
            AddInstrumentItem(searchPanel, inst, favoriteIds);
        }
        _sectionList.Children.Add(MakeSectionCard(searchPanel));
    }

    /// <summary>
    /// Rows are built lazily on the first expand. They are then appended to _selectableItems, so
    /// they take indices after every row already present and are reached last with Down.
    /// </summary>
    private Control BuildOtherSectionsExpander(
        IReadOnlyList<InstrumentInfo> all,
        HashSet<string> favoriteIds,
        IReadOnlyList<string> otherSections)
    {
        var content = new StackPanel { Spacing = 2, IsVisible = false };
        var headerText = new TextBlock
        {
            Text = "▸ Other instruments",
            FontSize = 13,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            VerticalAlignment = VerticalAlignment.Center
        };
        var header = new Border
        {
            Child = headerText,
            Padding = new Thickness(8, 6),
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent
        };
        header.PointerPressed += (_, _) =>
        {
            // Toggles visibility and the arrow glyph; collapsing keeps the built rows, so later
            // expands reuse them.
            content.IsVisible = !content.IsVisible;
            headerText.Text = $"{(content.IsVisible ? "▾" : "▸")} Other instruments";
            // The empty-children check limits the build to once per Refresh; a Refresh replaces
            // the whole expander, collapsed again.
            if (content.IsVisible && content.Children.Count == 0)
            {
                foreach (var key in otherSections)
                {
                    var itemsInSection = all.Where(i => InstrumentSections.KeyFor(i) == key).ToList();
                    if (itemsInSection.Count == 0)
                    {
                        continue;
                    }
                    var label = InstrumentSections.LabelFor(key);
                    content.Children.Add(KiwiStyle.SectionHeader(label));
                    foreach (var inst in itemsInSection.OrderBy(i => i.Name))
                    {
                        // Rows inside the expander are drawn dimmed to set them apart from the
                        // compatible sections.
                        AddInstrumentItem(content, inst, favoriteIds, dimmed: true);
                    }
                }
            }
        };
        var outer = new StackPanel { Spacing = 2 };
        outer.Children.Add(header);
        outer.Children.Add(content);
        return MakeSectionCard(outer);
    }

    /// <summary>
    /// Scrolls the target card into view without touching the highlight or the search text.
    /// </summary>
    private Button MakeJumpChip(string label, Control target)
    {
        var chip = new Button
        {
            Content = label,
            FontSize = 11,
            Padding = new Thickness(8, 3),
            CornerRadius = new CornerRadius(8),
            Background = Brush.Parse(KiwiPalette.Active.Surface),
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            Margin = new Thickness(0, 0, 4, 4),
            // Focusable=false: the search box keeps keyboard focus, so the chips never
            // compete with its confirm path.
            Focusable = false
        };
        chip.Click += (_, _) => target.BringIntoView();
        return chip;
    }

    /// <summary>
    /// Recent rows show the stored display name rather than the catalog name, and have no favorite
    /// star.
    /// </summary>
    private void AddRecentItem(RecentInstrument recent, InstrumentInfo info)
    {
        var nameBlock = new TextBlock
        {
            Text = recent.DisplayName,
            FontSize = 13,
            Foreground = Brush.Parse(KiwiPalette.Active.TextPrimary),
            VerticalAlignment = VerticalAlignment.Center
        };
        // VST and Synth entries show the format as the subtitle; any other format falls back to
        // the catalog vendor, which may be empty.
        var subtitle = recent.FormatType is InstrumentFormatType.Vst
            ? "VST3"
            : recent.FormatType is InstrumentFormatType.Synth
                ? "Synth"
                : info.Vendor;
        var subtitleBlock = new TextBlock
        {
            Text = subtitle,
            FontSize = 11,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            VerticalAlignment = VerticalAlignment.Center
        };
        var textStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(nameBlock);
        if (!string.IsNullOrEmpty(subtitle))
        {
            textStack.Children.Add(subtitleBlock);
        }

        var itemBorder = new Border
        {
            Child = textStack,
            Padding = new Thickness(8, 4),
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent
        };

        // Shares the index space with catalog rows; recent rows are created first in Refresh, so
        // they hold the lowest indices.
        var itemIndex = _selectableItems.Count;
        _selectableItems.Add(new SelectableItem(itemBorder, () =>
        {
            // The state is decompressed each time the row is confirmed, not when the row is built.
            RecentSelected?.Invoke(info, RecentInstrumentStore.DecompressState(recent));
        }));

        itemBorder.PointerEntered += (_, _) => SetHighlight(itemIndex);
        itemBorder.PointerExited += (_, _) =>
        {
            if (_highlightIndex == itemIndex)
            {
                itemBorder.Background = Brushes.Transparent;
            }
        };
        itemBorder.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(itemBorder).Properties.IsLeftButtonPressed)
            {
                RecentSelected?.Invoke(info, RecentInstrumentStore.DecompressState(recent));
                e.Handled = true;
            }
        };

        _recentList.Children.Add(itemBorder);
    }

    /// <summary>
    /// Used for the empty states; these blocks are never registered as selectable rows.
    /// </summary>
    private static TextBlock EmptyMessage(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 13,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            Margin = new Thickness(8, 16),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Case-insensitive substring match on name, vendor or category; e.g. "pia" matches a name
    /// "Grand Piano".
    /// </summary>
    private static bool MatchesSearch(InstrumentInfo info, string search)
    {
        return info.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
            || info.Vendor.Contains(search, StringComparison.OrdinalIgnoreCase)
            || info.Category.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One static shadow value is shared by every card built through MakeSectionCard.
    /// </summary>
    private static readonly BoxShadows SectionCardShadow = BoxShadows.Parse("0 2 8 0 #66000000");

    /// <summary>
    /// Wraps <paramref name="body"/> in a card shell with the shared section shadow, so every
    /// content block in the popup shares one visual style.
    /// </summary>
    private static KiwiCardShell MakeSectionCard(Control body)
    {
        return new KiwiCardShell { Child = body, BoxShadow = SectionCardShadow };
    }
}
