using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Catalog.Patterns;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Guitar;

/// <summary>
/// Body content of the strum-pattern picker popover. Lives inside a
/// <see cref="Border"/> managed by the owning view. Contains:
///   - search box (filters by name / tags / genres / description)
///   - "None" sentinel that disables strumming
///   - patterns grouped by primary genre (alphabetical within group)
/// Emits <see cref="PatternSelected"/> / <see cref="NoneSelected"/> /
/// <see cref="CloseRequested"/>. Star toggles local favorites without closing.
/// </summary>
internal sealed class StrumPickerOverlay : StackPanel
{
    private readonly List<StrumPatternDefinition> _allPatterns;
    private readonly string _activePatternId;
    private readonly TextBox _searchBox;
    private readonly StackPanel _resultsPanel;
    private string _searchQuery = string.Empty;

    public StrumPickerOverlay(
        IReadOnlyList<StrumPatternDefinition> patterns,
        string activePatternId)
    {
        // This copies the list, so later changes to the caller's list or to the store do not reach
        // this picker until it is rebuilt.
        _allPatterns = patterns.ToList();
        _activePatternId = activePatternId;
        Orientation = Orientation.Vertical;
        Spacing = 16;
        MinWidth = 340;
        MaxWidth = 420;
        MaxHeight = 520;

        _searchBox = new TextBox
        {
            FontSize = 13,
            Padding = new Thickness(12),
            Background = Brush.Parse(KiwiPalette.Active.Bg),
            BorderBrush = Brush.Parse(KiwiPalette.Active.Border),
            BorderThickness = new Thickness(1),
        };
        _searchBox.TextChanged += (_, _) =>
        {
            // Text can be null after it is cleared. It is turned into an empty string so Filter
            // and the blank checks never see null.
            _searchQuery = _searchBox.Text ?? string.Empty;
            RebuildResults();
        };
        Children.Add(_searchBox);

        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            MaxHeight = 440,
        };

        _resultsPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
        };
        scroll.Content = _resultsPanel;
        Children.Add(scroll);

        RebuildResults();
    }

    public event Action<StrumPatternDefinition>? PatternSelected;

    public event Action? NoneSelected;

    public bool HandleKey(Key key)
    {
        if (key == Key.Escape)
        {
            CloseRequested?.Invoke();
            return true;
        }

        if (key == Key.Enter)
        {
            // Enter picks the first pattern row currently listed.
            foreach (var child in _resultsPanel.Children)
            {
                // Only pattern rows carry a pattern in Tag. This skips the None button, headers
                // and the "No matches." text. With an empty query the first row is from My
                // Patterns or Favorites if either exists, not the first genre group. If no pattern
                // is listed, Enter falls through and returns false.
                if (child is Button button && button.Tag is StrumPatternDefinition pattern)
                {
                    PatternSelected?.Invoke(pattern);
                    return true;
                }
            }
        }

        return false;
    }

    public event Action? CloseRequested;

    /// <summary>
    /// Focus the search box — call this after the popover opens so the user
    /// can start typing immediately without hunting for the input.
    /// </summary>
    public void FocusSearch()
    {
        _searchBox.Focus();
    }

    // ── Results renderer ────────────────────────────────────────────────

    private void RebuildResults()
    {
        // A full rebuild on each change. Every handler made by the old rows is dropped, and
        // section order is remade from scratch: None, My Patterns, Favorites, then genre groups.
        _resultsPanel.Children.Clear();
        var filtered = Filter(_allPatterns, _searchQuery).ToList();

        // "None" sentinel always appears at the top.
        _resultsPanel.Children.Add(MakeNoneButton());

        // "My Patterns" group — built-ins shadowed by user overrides plus
        // brand-new user patterns. Always shown first when present so the
        // user's personal library is the obvious thing to reach for.
        if (string.IsNullOrWhiteSpace(_searchQuery))
        {
            // This reads from _allPatterns, not filtered. That is only safe because the section is
            // shown just when the query is blank, and then Filter returns everything.
            var userOnes = _allPatterns.Where(p => UserStrumPatternStore.IsUserPattern(p.Id)).ToList();
            if (userOnes.Count > 0)
            {
                _resultsPanel.Children.Add(MakeSectionHeader("My Patterns"));
                foreach (var pattern in userOnes.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                {
                    _resultsPanel.Children.Add(MakePatternRow(pattern));
                }
            }
        }

        // Favorites section — only when search is empty so filtered results
        // stay clean. Also overlaps with the user group; that's intentional
        // since a starred user pattern is the very thing the user wants to
        // see at the top.
        if (string.IsNullOrWhiteSpace(_searchQuery))
        {
            // Favorites keep the order of the incoming list, not alphabetical order. This is
            // unlike the other sections.
            var favs = _allPatterns.Where(p => StrumFavoritesStore.IsFavorite(p.Id)).ToList();
            if (favs.Count > 0)
            {
                _resultsPanel.Children.Add(MakeSectionHeader("Favorites"));
                foreach (var pattern in favs)
                {
                    _resultsPanel.Children.Add(MakePatternRow(pattern));
                }
            }
        }

        // When the user has a non-empty search we want the full result set,
        // user patterns included, in the regular genre groups. Otherwise hide
        // user patterns from the genre groups so they don't appear twice.
        var groupSource = string.IsNullOrWhiteSpace(_searchQuery)
            ? filtered.Where(p => !UserStrumPatternStore.IsUserPattern(p.Id))
            : filtered.AsEnumerable();

        // Then patterns grouped by primary genre tag.
        var grouped = groupSource
            .GroupBy(p => p.Genres.Length > 0 ? p.Genres[0] : "Other", StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

        foreach (var group in grouped)
        {
            _resultsPanel.Children.Add(MakeSectionHeader(Capitalize(group.Key)));
            foreach (var pattern in group.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                _resultsPanel.Children.Add(MakePatternRow(pattern));
            }
        }

        // The query is known to be non-blank here, so every pattern was filtered out and only the
        // None row sits above this message.
        if (filtered.Count == 0 && !string.IsNullOrWhiteSpace(_searchQuery))
        {
            _resultsPanel.Children.Add(new TextBlock
            {
                Text = "No matches.",
                FontSize = 13,
                Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
                Margin = new Thickness(0, 8, 0, 0),
            });
        }
    }

    private IEnumerable<StrumPatternDefinition> Filter(IEnumerable<StrumPatternDefinition> source, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return source;
        }

        // The query is trimmed here, yet RebuildResults tests blankness on the raw text. A query
        // of only spaces counts as empty in both places, so it shows the full, sectioned view.
        var q = query.Trim();
        return source.Where(p =>
            p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (p.Description?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
            || p.Tags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase))
            || p.Genres.Any(g => g.Contains(q, StringComparison.OrdinalIgnoreCase)));
    }

    // ── Row helpers ─────────────────────────────────────────────────────

    private Control MakeSectionHeader(string title)
    {
        return new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            Margin = new Thickness(0, 6, 0, 2),
        };
    }

    private Control MakeNoneButton()
    {
        // The row is not focusable, like every other button here. Focus stays in the search box,
        // which is how HandleKey expects Enter and Escape to arrive.
        var button = new Button
        {
            Focusable = false,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Padding = new Thickness(8, 4),
            Background = Brushes.Transparent,
            Content = new TextBlock
            {
                Text = "None — disable strumming",
                FontSize = 13,
                FontStyle = FontStyle.Italic,
                Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            },
        };
        button.Click += (_, _) => NoneSelected?.Invoke();
        return button;
    }

    private Control MakePatternRow(StrumPatternDefinition pattern)
    {
        // Ordinal id match. A pattern listed in both a top section and a genre group gets the
        // active highlight in each place.
        var isActive = pattern.Id == _activePatternId;
        var isFav = StrumFavoritesStore.IsFavorite(pattern.Id);

        // User-saved patterns (including overrides of built-in ids) get a
        // delete button instead of a favorite star.
        Button starOrDelete;
        // The user-pattern check comes before the favourite state. A user pattern that is also
        // starred still shows the delete button and no star, and it can only be unstarred from
        // outside this picker.
        if (UserStrumPatternStore.IsUserPattern(pattern.Id))
        {
            var deleteButton = new Button
            {
                Content = "🗑",
                Focusable = false,
                Padding = new Thickness(6, 2),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
                FontSize = 13,
            };
            // Tooltip on hover so the trash can doesn't read as decoration.
            Avalonia.Controls.ToolTip.SetTip(deleteButton, "Delete this saved pattern");
            // The rebuild runs after the delete so the removed row leaves the current list.
            // _allPatterns was copied at construction, so the deleted pattern is also removed
            // from that copy to keep it out of the genre groups and Favorites.
            deleteButton.Click += (_, _) =>
            {
                UserStrumPatternStore.Delete(pattern.Id);
                _allPatterns.Remove(pattern);
                RebuildResults();
            };
            starOrDelete = deleteButton;
        }
        else
        {
            var starButton = new Button
            {
                Content = isFav ? "★" : "☆",
                Focusable = false,
                Padding = new Thickness(6, 2),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = isFav
                    ? Brush.Parse(KiwiPalette.Active.Accent)
                    : Brush.Parse(KiwiPalette.Active.TextSecondary),
                FontSize = 13,
            };
            Avalonia.Controls.ToolTip.SetTip(starButton, "Star this preset — appears in Favorites");
            // The row is rebuilt instead of patched in place. A newly starred pattern must move
            // into Favorites, and the star glyph and colour are only set when a row is built.
            starButton.Click += (_, _) =>
            {
                StrumFavoritesStore.Toggle(pattern.Id);
                RebuildResults();
            };
            starOrDelete = starButton;
        }

        var name = new TextBlock
        {
            Text = pattern.Name,
            FontSize = 13,
            FontWeight = isActive ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = isActive
                ? Brush.Parse(KiwiPalette.Active.Accent)
                : Brush.Parse(KiwiPalette.Active.TextPrimary),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

        var description = new TextBlock
        {
            Text = pattern.Description ?? string.Empty,
            FontSize = 12,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

        var label = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 1,
            Margin = new Thickness(0, 0, 8, 0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };
        label.Children.Add(name);
        // The description block is built even when it is not added, so an empty or null
        // description leaves a single-line row.
        if (!string.IsNullOrEmpty(pattern.Description))
        {
            label.Children.Add(description);
        }

        var rowGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0),
        };
        Grid.SetColumn(label, 0);
        Grid.SetColumn(starOrDelete, 1);
        rowGrid.Children.Add(label);
        rowGrid.Children.Add(starOrDelete);

        var row = new Button
        {
            Content = rowGrid,
            Focusable = false,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 6),
            Background = isActive
                ? new SolidColorBrush(Color.Parse(KiwiPalette.Active.Accent), opacity: 0.15)
                : Brushes.Transparent,
            Tag = pattern,
        };

        // Clicks on the star or delete button bubble up to this row button, so the source check
        // keeps a star or delete click from also selecting the pattern. Removing it would close
        // the picker on every star toggle.
        row.Click += (_, args) =>
        {
            // Don't fire select if the click landed on the star button; the
            // star button handles its own click.
            if (args.Source is Button b && b == starOrDelete)
            {
                return;
            }

            PatternSelected?.Invoke(pattern);
        };

        return row;
    }

    /// <summary>
    /// Only the first character changes. "Other" and keys that are already capitalized pass through
    /// unchanged, and an empty key is returned as it is.
    /// </summary>
    private static string Capitalize(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
