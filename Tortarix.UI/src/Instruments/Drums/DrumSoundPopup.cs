/*
 * Lets the user choose which sound the editor's selected steps play, offering the row's own voice
 * as sound -1 and each kit drum from KitDrums by its index. The constructor builds one button per
 * choice, wraps the panel in a ParamPopup and highlights the choice that matches PrimarySound.
 * Clicking a button stores its sound, passes it to SetSelectionSound and recolors every row.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>
///   A popup that picks which drum's sound the selected steps play:
///   "Its own drum" (the row's voice) or one of the preview kit's drums.
/// </summary>
internal sealed class DrumSoundPopup
{
    readonly ParamPopup _popup;
    readonly DrumStepEditorViewModel _vm;
    /// <summary>
    /// The highlighted choice: -1 for the row's own drum, otherwise an index into the kit's drum
    /// list.
    /// </summary>
    int _sound;

    /// <summary>
    /// Kept in the same order as the panel's buttons so Refresh can recolor every one.
    /// </summary>
    readonly List<SoundRow> _rows = new();

    public DrumSoundPopup(DrumStepEditorViewModel vm, Track track, Control placementTarget)
    {
        _vm = vm;
        _sound = vm.PrimarySound;

        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            Margin = new Avalonia.Thickness(12)
        };
        panel.Children.Add(new TextBlock
        {
            Text = "This step plays…",
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary)
        });

        AddRow(panel, sound: -1, label: "Its own drum");
        var drums = vm.KitDrums(track);
        for (int d = 0; d < drums.Count; d++)
        {
            // A blank or whitespace name falls back to a 1-based label, so the drum at index 0
            // shows as "Drum 1".
            string name = string.IsNullOrWhiteSpace(drums[d].Name) ? $"Drum {d + 1}" : drums[d].Name;
            AddRow(panel, d, name);
        }

        _popup = new ParamPopup(panel, placementTarget);
        // Run once here so the starting highlight matches PrimarySound before any click.
        Refresh();
    }

    /// <summary>True when the editor's preview kit has drums to offer
    /// (otherwise there's no popup worth opening).</summary>
    public static bool CanOffer(DrumStepEditorViewModel vm, Track track)
        => vm.KitDrums(track).Count > 0;

    public void Open() => _popup.Open();

    void AddRow(StackPanel panel, int sound, string label)
    {
        var button = new Button
        {
            Content = label,
            FontSize = 13,
            Padding = new Avalonia.Thickness(10, 3),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            CornerRadius = new Avalonia.CornerRadius(8),
            BorderThickness = new Avalonia.Thickness(0),
            Focusable = false,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        int captured = sound;
        button.Click += (_, _) =>
        {
            _sound = captured;
            // The view model is told first; Refresh below only repaints the buttons.
            _vm.SetSelectionSound(captured);
            Refresh();
        };
        _rows.Add(new SoundRow(sound, button));
        panel.Children.Add(button);
    }

    /// <summary>
    /// Each row whose Sound equals _sound gets the accent colors. If PrimarySound matches no row,
    /// no button is highlighted.
    /// </summary>
    void Refresh()
    {
        foreach (var row in _rows)
        {
            bool selected = row.Sound == _sound;
            row.Button.Background = KiwiStyle.MakeBrush(selected
                ? KiwiPalette.Active.Accent : KiwiPalette.Active.Surface);
            row.Button.Foreground = KiwiStyle.MakeBrush(selected
                ? KiwiPalette.Active.Bg : KiwiPalette.Active.TextSecondary);
        }
    }

    sealed record SoundRow(int Sound, Button Button);
}
