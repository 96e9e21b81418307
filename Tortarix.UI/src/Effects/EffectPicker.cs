/*
 * Builds the floating catalog of effects as a two-by-two grid of category cards, with one row per
 * effect and a checkbox that switches that effect on or off. The constructor assembles the whole
 * visual tree once and hands it to a ParamPopup. After that, IsOpen, Open, Close and Closed simply
 * pass through to that popup. A category card lists only catalog effects whose slot has a view
 * model in the supplied dictionary. Each checkbox calls the caller's toggle callback and then
 * takes its checked state back from the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Audio.Effects;
using Tortarix.Core.Effects;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

// Floating effects-catalog popup listing the available effects by category.

namespace Tortarix.UI.Effects;

internal sealed class EffectPicker
{
    private readonly ParamPopup _popup;

    public EffectPicker(
        Dictionary<AudioEffectSlot, EffectCardViewModel> vms,
        Action<AudioEffectSlot> onToggle,
        Control placementTarget)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 12,
            RowSpacing = 12,
        };

        // Shape | Color / Space | Character
        AddCategoryCard(grid, EffectCategory.Shape, row: 0, column: 0, vms, onToggle);
        // Each category has a fixed cell, so a category with no usable effects leaves its cell
        // empty rather than shifting the others.
        AddCategoryCard(grid, EffectCategory.Color, row: 0, column: 1, vms, onToggle);
        AddCategoryCard(grid, EffectCategory.Space, row: 1, column: 0, vms, onToggle);
        AddCategoryCard(grid, EffectCategory.Character, row: 1, column: 1, vms, onToggle);

        var frame = new Border { Child = grid, Padding = new Thickness(16) };
        _popup = new ParamPopup(frame, placementTarget, persistent: true);
    }

    public bool IsOpen => _popup.IsOpen;

    public void Close() => _popup.Close();

    /// <summary>
    /// Handlers are attached to the underlying popup's event directly, so the sender they receive
    /// is whatever the popup passes, not this picker.
    /// </summary>
    public event EventHandler<EventArgs>? Closed
    {
        add => _popup.Closed += value;
        remove => _popup.Closed -= value;
    }

    public void Open() => _popup.Open();

    private static void AddCategoryCard(
        Grid grid,
        EffectCategory category,
        int row,
        int column,
        Dictionary<AudioEffectSlot, EffectCardViewModel> vms,
        Action<AudioEffectSlot> onToggle)
    {
        // Filtering to slots present in the dictionary is what lets the lookup below index it
        // without a missing-key exception.
        var descriptors = EffectCatalog.GetByCategory(category)
                                       .Where(d => vms.ContainsKey(d.Slot))
                                       .ToList();
        // An empty category adds nothing, not even a header.
        if (descriptors.Count == 0) return;

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(KiwiStyle.SectionHeader(category.ToString()));

        foreach (var desc in descriptors)
        {
            var vm = vms[desc.Slot];
            stack.Children.Add(BuildEffectRow(desc, vm, onToggle));
        }

        var shell = new KiwiCardShell { Width = 240, Child = stack };
        Grid.SetRow(shell, row);
        Grid.SetColumn(shell, column);
        grid.Children.Add(shell);
    }

    private static Border BuildEffectRow(EffectDescriptor desc, EffectCardViewModel vm, Action<AudioEffectSlot> onToggle)
    {
        var nameText = new TextBlock
        {
            Text = desc.Name,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var descText = new TextBlock
        {
            Text = desc.Description,
            FontSize = 11,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var textStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(nameText);
        // The description block is added only when there is text, so a name-only row shows just
        // the centred name instead of an empty second line.
        if (!string.IsNullOrEmpty(desc.Description)) textStack.Children.Add(descText);

        var toggle = new CheckBox
        {
            IsChecked = vm.Enabled,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };

        var dock = new DockPanel { Margin = new Thickness(0, 2), LastChildFill = true };
        // The checkbox is docked right and added first so that LastChildFill gives the text the
        // remaining width, where long descriptions are cut with an ellipsis.
        DockPanel.SetDock(toggle, Dock.Right);
        dock.Children.Add(toggle);
        dock.Children.Add(textStack);

        var border = new Border
        {
            Child = dock,
            Padding = new Thickness(6, 4),
            CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent,
        };

        // After the callback runs, the checkbox is set from vm.Enabled, so it shows the model's
        // state rather than simply the clicked value.
        toggle.IsCheckedChanged += (_, _) =>
        {
            onToggle(desc.Slot);
            toggle.IsChecked = vm.Enabled;
        };

        // The hover brush and the transparent reset together give a highlight that lasts only
        // while the pointer is over the row.
        border.PointerEntered += (_, _) => border.Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Hover);
        border.PointerExited += (_, _) => border.Background = Brushes.Transparent;

        return border;
    }
}
