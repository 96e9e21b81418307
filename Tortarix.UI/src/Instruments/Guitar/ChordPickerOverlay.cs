/*
 * Builds a chord picker from the nine cells of a FlowPadEngine: a 3x3 button grid, then a
 * snap-length bar, its label, a mode label and a hint. Build loads every recommendation input into
 * the engine, while Rebuild swaps only the context and last chord. Both then recreate all children
 * from the engine's current cells. Clicks and keys on the centre cell switch the engine's mode and
 * refresh the mode label. Other cells raise selection or preview events. Snap changes and close
 * requests also leave through events.
 */
using System;
using Tortarix.Projects.Recommendations;
using Tortarix.Theory.Harmonies;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Guitar;

/// <summary>
/// 3x3 grid overlay for chord selection triggered by digit key.
/// Supports optional single-note mode (pick a note from the chord).
/// </summary>
internal sealed class ChordPickerOverlay : StackPanel
{
    private Border? _durationBar;
    private TextBlock? _durationLabel;
    private TextBlock? _modeLabel;
    /// <summary>
    /// The engine owns cell contents and mode state; the overlay only reads Cells and GetChord and
    /// calls ActivateCell.
    /// </summary>
    private readonly FlowPadEngine _engine = new();
    /// <summary>
    /// Entries run from longest to shortest, so raising _snapIndex shortens the snap length.
    /// </summary>
    private static readonly (string Label, long Ticks)[] SnapDurations =
    [
        ("1 (Bar)", 1920),
        ("1/2", 960),
        ("1/4 (Beat)", 480),
    ];
    /// <summary>
    /// Starts at 0, the 1920-tick entry, and survives rebuilds because RebuildContent reads it
    /// rather than resetting it.
    /// </summary>
    private int _snapIndex;

    internal void Build(
        RecommendationEngine engine,
        InstrumentTraits traits,
        RecommendationContext ctx,
        Chord? lastChord)
    {
        _engine.Engine = engine;
        _engine.Traits = traits;
        _engine.Context = ctx;
        // CurrentKey is set only here; Rebuild leaves it unchanged.
        _engine.CurrentKey = ctx.Key;
        _engine.LastChord = lastChord;
        RebuildContent();
    }

    private void RebuildContent()
    {
        // Clearing first makes each rebuild replace the previous grid; the label and bar fields
        // are reassigned below, so the old controls are dropped.
        Children.Clear();
        // Runs before BuildCell, which asks GenreOverlayColors for rating backgrounds.
        Tortarix.UI.Harmony.Style.GenreOverlayColors.EnsureBrushes();
        var cells = _engine.Cells;

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // Indexes cells 0 to 8, so the engine must supply at least nine cells.
        for (var i = 0; i < 9; i++)
        {
            var idx = i;
            var btn = BuildCell(idx, cells[idx]);
            // Row 2 - i / 3 puts indexes 0–2 on the bottom row, matching the numpad layout; for
            // example, i = 7 lands in row 0, column 1, where NumPad8 sits.
            Grid.SetRow(btn, 2 - i / 3);
            Grid.SetColumn(btn, i % 3);
            grid.Children.Add(btn);
        }

        // Duration bar
        _durationBar = new Border
        {
            Background = Avalonia.Media.Brush.Parse(KiwiPalette.Active.Accent),
            Height = 4,
            Width = GetDurationBarWidth(),
            CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };

        // Duration label
        _durationLabel = new TextBlock
        {
            Text = $"♪ {SnapDurations[_snapIndex].Label}",
            FontSize = 11d,
            Opacity = 0.6,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
        };

        // Mode label
        _modeLabel = new TextBlock
        {
            Text = _engine.Borrowing ? "Home" : "Borrow",
            FontSize = 11d,
            Opacity = 0.5,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // Help hint
        var hint = new TextBlock
        {
            Text = "+/− length · 5 chord/note",
            FontSize = 11d,
            Opacity = 0.35,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        Children.Add(grid);
        Children.Add(_durationBar);
        Children.Add(_durationLabel);
        Children.Add(_modeLabel);
        Children.Add(hint);
    }

    private Button BuildCell(int idx, FlowCell cell)
    {
        object content;
        // Only non-toggle cells with a sub-label get the two-line layout; other cells show their
        // label, and empty cells show an empty string.
        if (!cell.IsToggle && cell.SubLabel is not null)
        {
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            panel.Children.Add(new TextBlock
            {
                Text = cell.Label,
                FontSize = 13d,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            panel.Children.Add(new TextBlock
            {
                Text = cell.SubLabel,
                FontSize = 11d,
                Opacity = 0.6,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            content = panel;
        }
        else
        {
            content = cell.IsEmpty ? "" : cell.Label;
        }

        // Empty cells are disabled, so they cannot be clicked.
        var btn = new Button
        {
            Content = content,
            FontSize = 13d,
            Padding = new Thickness(6, 4),
            MinWidth = 56,
            MinHeight = 44,
            Margin = new Thickness(2),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsEnabled = !cell.IsEmpty,
        };

        // Color the cell by genre-fit rating.
        if (cell.IsToggle)
        {
            // Toggle cells take the primary colour at alpha 100 of 255 and skip the rating colour.
            var accent = Avalonia.Media.Color.Parse(KiwiPalette.Primary);
            btn.Background = new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Color.FromArgb(100, accent.R, accent.G, accent.B));
        }
        else if (!cell.IsEmpty && cell.Rating is { } rating)
        {
            var bg = Tortarix.UI.Harmony.Style.GenreOverlayColors.RatingBackground(rating);
            // A null background leaves the button's default look.
            if (bg is not null) btn.Background = bg;
        }

        btn.Click += (_, _) =>
        {
            // Clicking the centre cell mirrors NumPad5 in HandleKey; other clicks always select
            // and never preview.
            if (idx == 4)
            {
                _engine.ActivateCell(4);
                UpdateBorrowLabel();
            }
            else
            {
                RaiseSelect(idx);
            }
        };

        return btn;
    }

    private double GetDurationBarWidth()
    {
        // The width halves with each shorter snap: 120, 60, 30; any index above 1 gets 30.
        return _snapIndex switch
        {
            0 => 120,
            1 => 60,
            _ => 30,
        };
    }

    private void CycleSnapDuration(int direction)
    {
        // Clamped at both ends, so an extra press keeps the index; SnapChanged still fires,
        // carrying the same ticks. For example, index 2 plus 1 stays 2.
        _snapIndex = Math.Clamp(_snapIndex + direction, 0, SnapDurations.Length - 1);
        // Null checks cover calls made before the first RebuildContent has created these controls.
        if (_durationLabel is not null)
            _durationLabel.Text = $"♪ {SnapDurations[_snapIndex].Label}";
        if (_durationBar is not null)
            _durationBar.Width = GetDurationBarWidth();
        SnapChanged?.Invoke(SnapTicks);
    }

    private void UpdateBorrowLabel()
    {
        if (_modeLabel is not null)
            _modeLabel.Text = _engine.Borrowing ? "Home" : "Borrow";
    }

    /// <summary>
    /// When GetChord returns null, no event is raised.
    /// </summary>
    private void RaiseSelect(int index)
    {
        var chord = _engine.GetChord(index);
        if (chord is not null)
            ChordSelected?.Invoke(chord);
    }

    private void RaisePreview(int index)
    {
        var chord = _engine.GetChord(index);
        if (chord is not null)
            PreviewRequested?.Invoke(chord);
    }

    /// <summary>Formats a chord's display name.</summary>
    internal static string FormatChordLabel(Chord chord) =>
        Tortarix.UI.Harmony.Chords.ChordFormatting.FormatChordName(chord, null);

    /// <summary>
    /// True while the engine is in Note mode; this can change after ActivateCell(4).
    /// </summary>
    internal bool SingleNoteMode => _engine.Mode == FlowPadMode.Note;

    /// <summary>The currently selected snap length in ticks.</summary>
    internal long SnapTicks => SnapDurations[_snapIndex].Ticks;

    /// <summary>Notifies the edit layer when the user changes the snap via +/−.</summary>
    internal event Action<long>? SnapChanged;

    /// <summary>
    /// Handles the overlay's keys: Escape closes, numpad 1–9 address the grid cells,
    /// numpad +/− change the snap length.
    ///
    /// Returns true when the key meant the grid (consumed), false to let it bubble
    /// to the shortcut layer.
    /// </summary>
    internal bool HandleKey(Key key, KeyModifiers modifiers)
    {
        if (key == Key.Escape)
        {
            CloseRequested?.Invoke();
            return true;
        }

        if (key >= Key.NumPad1 && key <= Key.NumPad9)
        {
            // Subtracting NumPad1 maps NumPad1–NumPad9 to 0–8, relying on those enum values being
            // consecutive; NumPad5 becomes 4, the centre.
            var index = key - Key.NumPad1;

            if (index == 4)
            {
                // The centre cell switches mode instead of selecting.
                _engine.ActivateCell(4);
                UpdateBorrowLabel();
                return true;
            }

            // Shift+digit previews the chord without selecting it; a plain digit selects it.
            if (modifiers.HasFlag(KeyModifiers.Shift))
                RaisePreview(index);
            else
                RaiseSelect(index);

            return true;
        }

        if (key is Key.Add or Key.Subtract)
        {
            // Subtract moves toward shorter snaps and Add toward longer ones; for example, from
            // "1/2", Add goes to "1 (Bar)".
            CycleSnapDuration(key == Key.Subtract ? 1 : -1);
            return true;
        }

        // Divide also activates the centre cell.
        if (key == Key.Divide)
        {
            _engine.ActivateCell(4);
            UpdateBorrowLabel();
            return true;
        }

        // Any other key, including top-row digits, is left for the shortcut layer.
        return false;
    }

    internal event Action<Chord>? ChordSelected;
    internal event Action<Chord>? PreviewRequested;
    internal event Action? CloseRequested;

    /// <summary>
    /// Keeps the Engine, Traits and CurrentKey from Build, along with the current snap index.
    /// </summary>
    internal void Rebuild(RecommendationContext ctx, Chord? lastChord)
    {
        _engine.Context = ctx;
        _engine.LastChord = lastChord;
        RebuildContent();
    }
}
