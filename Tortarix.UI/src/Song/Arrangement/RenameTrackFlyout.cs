/*
 * Builds and shows a pointer-placed flyout for editing a track's name, optionally followed by
 * buttons for adding a layer, breaking a layer link and deleting the track. Each button appears
 * only when its callback was supplied, and each one closes the flyout before calling that
 * callback. Enter or focus loss commits a trimmed, changed name to the track and then calls
 * onRenamed. Enter or Escape closes the flyout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Theme;
using Track = Tortarix.Sequencer.Model.Track;

namespace Tortarix.UI.Song.Arrangement;

/// <summary>
/// Attached flyout for renaming a track. Shows a text box and optional layer
/// and delete buttons. On commit the new name is applied and the flyout is dismissed.
/// </summary>
sealed class RenameTrackFlyout
{
    private readonly Action _onAddLayer;
    private readonly Action _onBreakLayerLink;
    private readonly Action? _onDelete;
    private readonly Action _onRenamed;
    private readonly Control _owner;
    private readonly Track _track;

    public RenameTrackFlyout(
        Control owner,
        Track track,
        Action onRenamed,
        Action? onDelete = null,
        Action? onAddLayer = null,
        Action? onBreakLayerLink = null)
    {
        _owner = owner;
        _track = track;
        _onRenamed = onRenamed;
        _onDelete = onDelete;
        // These two fields may hold null despite their declared types, since the null-forgiving
        // operator only silences the warning. Show relies on that and builds each button only
        // after checking its field against null.
        _onAddLayer = onAddLayer!;
        _onBreakLayerLink = onBreakLayerLink!;
    }

    public void Show()
    {
        var textBox = new TextBox {
            Text = _track.Name,
            Width = 140,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var label = new TextBlock {
            Text = "Rename track",
            Foreground = new SolidColorBrush(Color.Parse(KiwiPalette.Active.TextSecondary)),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4),
        };

        var content = new StackPanel {
            Spacing = 4,
            Children = { label, textBox },
        };

        // The button and key handlers capture this before it is assigned. None of them can run
        // until the flyout has been created and shown.
        Flyout? flyout = null;

        void Commit()
        {
            // Whitespace-only names are discarded and an unchanged name is skipped. If focus loss
            // calls this again after Enter, onRenamed does not run a second time.
            var newName = textBox.Text?.Trim();
            if (!string.IsNullOrEmpty(newName) && newName != _track.Name) {
                _track.Name = newName;
                _onRenamed();
            }
        }

        // Buttons are appended after the text box in this order, so the stack reads label, text
        // box, add layer, break link, delete.
        if (_onAddLayer != null) {
            var addLayerButton = new Button {
                Content = "Add layer…",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.Parse(KiwiPalette.Text)),
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 4, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            addLayerButton.Click += (_, _) => {
                // The flyout is closed before the callback runs; the break-link and delete buttons
                // follow the same order.
                flyout?.Hide();
                _onAddLayer();
            };
            ((Panel)content).Children.Add(addLayerButton);
        }

        if (_onBreakLayerLink != null) {
            var breakLink = new Button {
                Content = "Break layer link",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.Parse(KiwiPalette.Text)),
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 4, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            breakLink.Click += (_, _) => {
                flyout?.Hide();
                _onBreakLayerLink();
            };
            ((Panel)content).Children.Add(breakLink);
        }

        if (_onDelete != null) {
            // The delete button uses the palette's Poor color, unlike the other buttons, which use
            // plain text color.
            var deleteButton = new Button {
                Content = "Delete Track",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.Parse(KiwiPalette.Active.Poor)),
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 4, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            deleteButton.Click += (_, _) => {
                flyout?.Hide();
                _onDelete();
            };
            ((Panel)content).Children.Add(deleteButton);
        }

        textBox.KeyDown += (_, e) => {
            if (e.Key == Key.Enter) {
                Commit();
                flyout?.Hide();
                e.Handled = true;
            } else if (e.Key == Key.Escape) {
                flyout?.Hide();
                e.Handled = true;
            }
        };

        textBox.LostFocus += (_, _) => Commit();

        var box = new Border {
            Background = new SolidColorBrush(Color.Parse(KiwiPalette.Active.Bg)),
            BorderBrush = new SolidColorBrush(Color.Parse(KiwiPalette.Active.Border)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = content,
        };

        flyout = new Flyout {
            Placement = PlacementMode.Pointer,
            Content = box,
        };

        // Focus the text box once the flyout is attached and positioned; showing the flyout
        // attaches it, so the handler is added first.
        textBox.AttachedToVisualTree += (_, _) => {
            textBox.Focus();
            textBox.SelectAll();
        };

        // Setting the attached flyout replaces whatever the owner had before, so each Show opens
        // the newly built flyout at the pointer.
        FlyoutBase.SetAttachedFlyout(_owner, flyout);
        FlyoutBase.ShowAttachedFlyout(_owner);
    }
}
