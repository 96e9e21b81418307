/*
 * Shows the project's tempo, musical key and genre as a row of status-bar readouts and lets the
 * user change the tempo and key. Tempo and key each sit in a hoverable chip; clicking the chip
 * opens a flyout with either a numeric tempo editor or a list of keys. Edits go out through the
 * services: tempo through ProjectService.SetBpm, key through CompositionService.ChangeKey. The
 * displayed text only changes when bus messages arrive or when the control is constructed, so the
 * readouts follow the services rather than the user's clicks.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.UI.Studio.Projects;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Core.Services;
using Tortarix.Theory.Scales;
using System;
using System.Collections.Generic;

namespace Tortarix.UI.Studio.Shell;

// Tempo, key and genre readouts shown at the bottom of the window. The tempo and key can be changed from here;
// a key change goes through the <see cref="CompositionService"/>. The genre text shows the project's genre.
internal sealed class CaptionStatusBar : StackPanel
{
    private readonly CompositionService _compositionService;
    private readonly ProjectService _projectService;

    private readonly TextBlock _bpmText;
    private readonly NumericUpDown _bpmInput;
    private readonly UI.Core.Controls.KiwiFlyout _bpmFlyout;

    private readonly TextBlock _keyText;
    private readonly UI.Core.Controls.KiwiFlyout _keyFlyout;
    /// <summary>
    /// One entry per key in KeyEntry.All, filled by BuildKeyPicker; ShowKey walks it to recolour
    /// the labels.
    /// </summary>
    private readonly List<(KeyEntry Entry, Border Row, TextBlock Label)> _keyRows = new();
    private static readonly IBrush HoverBrush = UI.Core.Theme.KiwiStyle.MakeBrush(KiwiPalette.Hover);

    private readonly TextBlock _genreText;

    public CaptionStatusBar(ProjectService projectService, CompositionService compositionService, IMessageBus bus)
    {
        _projectService = projectService;
        _compositionService = compositionService;
        Orientation = Orientation.Horizontal;
        Spacing = 6;

        // --- Tempo -------------------------------------------------------------------------------

        _bpmText = ValueText();
        _bpmInput = new NumericUpDown { Minimum = 20m, Maximum = 300m, Increment = 1m, Width = 120, ShowButtonSpinner = true };
        _bpmInput.ValueChanged += OnBpmInputChanged;
        _bpmFlyout = new UI.Core.Controls.KiwiFlyout { Content = EditorPanel("Tempo (BPM)", _bpmInput) };
        var bpmChip = MakeChip(_bpmText);
        bpmChip.PointerPressed += (_, _) =>
        {
            // Reloads the editor from the project on every open, so it shows the current tempo
            // even if it was changed elsewhere since the last open.
            _bpmInput.Value = (decimal)projectService.Project.Bpm;
            _bpmFlyout.ShowAt(bpmChip);
        };
        Children.Add(bpmChip);

        // --- Key ---------------------------------------------------------------------------------

        _keyText = ValueText();
        // BuildKeyPicker fills _keyRows, so it must run before the first ShowKey call below, or no
        // row would be highlighted. The row click handlers read _keyFlyout only when clicked,
        // after it has been assigned.
        _keyFlyout = new UI.Core.Controls.KiwiFlyout { Content = BuildKeyPicker() };
        var keyChip = MakeChip(_keyText);
        keyChip.PointerPressed += (_, _) => _keyFlyout.ShowAt(keyChip);
        Children.Add(keyChip);

        // --- Genre -------------------------------------------------------------------------------

        _genreText = ValueText();
        _genreText.Opacity = 0.7;
        _genreText.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        Children.Add(_genreText);

        // --- Wire up bus -------------------------------------------------------------------------

        bus.Subscribe<BpmChangedMessage>(msg => ShowBpm(msg.Bpm));
        bus.Subscribe<MusicalKeyChangedMessage>(msg => ShowKey(msg.Key));
        bus.Subscribe<GenreChangedMessage>(msg => _genreText.Text = msg.Profile?.Name ?? "");
        // A newly loaded project refreshes all three readouts at once.
        bus.Subscribe<ProjectLoadedMessage>(msg =>
        {
            ShowBpm(msg.Project.Bpm);
            ShowKey(msg.Project.Key);
            _genreText.Text = msg.Project.Genre?.Name ?? "";
        });

        // Show the current project state (the service may already have loaded before this control is created).
        var current = projectService.Project;
        ShowBpm(current.Bpm);
        ShowKey(current.Key);
        _genreText.Text = current.Genre?.Name ?? "";
    }

    private void OnBpmInputChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // A cleared editor gives a null value and is ignored, so the project tempo is left
        // unchanged.
        if (e.NewValue is not { } raw) return;
        var value = (double)raw;
        // The 0.01 tolerance stops the programmatic refresh from echoing back. With a project at
        // 120 BPM, opening the flyout sets 120, the difference is 0, and SetBpm is skipped. Typing
        // 121 gives a difference of 1 and calls SetBpm(121).
        if (Math.Abs(value - _projectService.Project.Bpm) > 0.01)
            _projectService.SetBpm(value);
    }

    /// <summary>
    /// The "0" format rounds to a whole number, so 120.6 is shown as "121 BPM".
    /// </summary>
    private void ShowBpm(double bpm) => _bpmText.Text = $"{bpm:0} BPM";

    /// <summary>
    /// Sets the chip text and gives the picker row matching the key the accent colour. Every other
    /// row gets the normal text colour.
    /// </summary>
    private void ShowKey(MusicalKey key)
    {
        _keyText.Text = DisplayNameFor(key);
        var accent = UI.Core.Theme.KiwiStyle.MakeBrush(KiwiPalette.Accent);
        var normal = UI.Core.Theme.KiwiStyle.MakeBrush(KiwiPalette.Text);
        foreach (var (entry, _, label) in _keyRows)
            label.Foreground = entry.Key == key ? accent : normal;
    }

    /// <summary>
    /// Linear search for the key's display name. A key with no entry in KeyEntry.All falls back to
    /// its ToString() form.
    /// </summary>
    private static string DisplayNameFor(MusicalKey key)
    {
        foreach (var entry in KeyEntry.All)
            if (entry.Key == key) return entry.DisplayName;
        return key.ToString();
    }

    /// <summary>
    /// Builds one clickable row per KeyEntry.All entry, in list order, and records each row in
    /// _keyRows.
    /// </summary>
    private Control BuildKeyPicker()
    {
        var panel = new StackPanel { Spacing = 2 };
        foreach (var entry in KeyEntry.All)
        {
            var label = new TextBlock
            {
                Text = entry.DisplayName,
                FontSize = 13,
                Foreground = UI.Core.Theme.KiwiStyle.MakeBrush(KiwiPalette.Text),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var row = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                Padding = new Avalonia.Thickness(12, 6),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = label,
            };
            var picked = entry;
            row.PointerEntered += (_, _) => row.Background = HoverBrush;
            row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
            row.PointerPressed += (_, _) =>
            {
                // The row colours are not changed here. The highlight moves only when a
                // MusicalKeyChangedMessage reaches ShowKey.
                _compositionService.ChangeKey(picked.Key);
                _keyFlyout.Hide();
            };

            _keyRows.Add((entry, row, label));
            panel.Children.Add(row);
        }

        return new Border { Padding = new Avalonia.Thickness(12), Child = panel };
    }

    /// <summary>
    /// Places a section header above the editor inside a padded border; used for the tempo flyout.
    /// </summary>
    private static Control EditorPanel(string title, Control editor)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(UI.Core.Theme.KiwiStyle.SectionHeader(title));
        panel.Children.Add(editor);
        return new Border { Padding = new Avalonia.Thickness(12), Child = panel };
    }

    private static TextBlock ValueText()
    {
        return new TextBlock
        {
            FontSize = 12,
            Foreground = UI.Core.Theme.KiwiStyle.MakeBrush(KiwiPalette.Text),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    // A status-bar chip: a padded, hoverable container around the given label.
    private static Border MakeChip(Control content)
    {
        var chip = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Padding = new Avalonia.Thickness(8, 3),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };
        // Hover swaps the background between HoverBrush and transparent; the key picker rows use
        // the same pattern.
        chip.PointerEntered += (_, _) => chip.Background = HoverBrush;
        chip.PointerExited += (_, _) => chip.Background = Brushes.Transparent;
        return chip;
    }
}
