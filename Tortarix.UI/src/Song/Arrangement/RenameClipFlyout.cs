/*
 * Builds and shows a small pointer-placed flyout that edits the name of the pattern behind a clip
 * placement. Each Show call creates fresh controls, attaches the flyout to the owner control and
 * opens it. The new name is written straight to the pattern, and then the onRenamed callback runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Song.Arrangement;

/// <summary>
/// Attached flyout for renaming a clip. Shows a text box; Enter or focus
/// loss applies the new name, and Enter or Escape dismisses the flyout.
/// </summary>
sealed class RenameClipFlyout
{
    private readonly Action _onRenamed;
    private readonly Control _owner;
    private readonly PatternPlacement _placement;

    public RenameClipFlyout(Control owner, PatternPlacement placement, Action onRenamed)
    {
        _owner = owner;
        _placement = placement;
        _onRenamed = onRenamed;
    }

    public void Show()
    {
        var textBox = new TextBox {
            Text = _placement.Pattern.Name,
            Width = 160,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var label = new TextBlock {
            Text = "Rename clip",
            Foreground = new SolidColorBrush(Color.Parse(KiwiPalette.Active.TextSecondary)),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4),
        };

        var content = new StackPanel {
            Spacing = 4,
            Children = { label, textBox },
        };

        // This is declared before the flyout exists so the key handler can capture it. The handler
        // only runs after the flyout is shown, and by then it has been assigned.
        Flyout? flyout = null;

        void Commit()
        {
            // Surrounding whitespace is trimmed, and blank or unchanged names are ignored. If both
            // Enter and a later focus loss call Commit, the equality check makes the second call
            // do nothing, so onRenamed fires once.
            var newName = textBox.Text?.Trim();
            if (!string.IsNullOrEmpty(newName) && newName != _placement.Pattern.Name) {
                _placement.Pattern.Name = newName;
                _onRenamed();
            }
        }

        textBox.KeyDown += (_, e) => {
            // Marking the key handled keeps Enter and Escape from reaching other handlers. Escape
            // closes the flyout without calling Commit.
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

        FlyoutBase.SetAttachedFlyout(_owner, flyout);
        FlyoutBase.ShowAttachedFlyout(_owner);
    }
}
