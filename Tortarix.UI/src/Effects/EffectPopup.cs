/*
 * Builds a popup for one effect, anchored to a placement target. Its content is stacked
 * vertically: a scope header with an optional extra control beside it, an optional hero control,
 * the effect's parameter card, an optional extra row, and automation buttons. The card's events
 * are wired to the caller. Parameter changes call onChanged, a close request closes the popup, and
 * a remove request disables the effect, notifies the caller and closes. Open, Close, IsOpen and
 * Closed pass through to the wrapped ParamPopup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Audio.Effects;
using Tortarix.Core.Effects;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

// Per-effect popup anchored to the effect's placement target.

namespace Tortarix.UI.Effects;

internal sealed class EffectPopup
{
    private readonly ParamPopup _popup;

    public EffectPopup(
        EffectCardViewModel vm,
        Action onChanged,
        Control placementTarget,
        string sectionName,
        IMessageBus? bus,
        bool isMaster = false,
        Control? extraRow = null,
        Control? headerExtra = null,
        Control? hero = null,
        IReadOnlyCollection<int>? hiddenMacros = null)
    {
        var card = new EffectPopupCard(vm, hiddenMacros);
        card.ParameterChanged += onChanged;

        // The master flag takes precedence over the level. A non-master section-level effect with
        // sectionName "Verse" reads "Applied to Verse only".
        var headerText = isMaster
            ? "Applied to the whole mix"
            : vm.Level == EffectLevel.Instrument
                ? "Applied to all sections"
                : $"Applied to {sectionName} only";
        var header = new TextBlock
        {
            Text = headerText,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 12, 0, 0),
        };

        var stack = new StackPanel { Spacing = 4 };
        if (headerExtra is not null)
        {
            var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            headerRow.Children.Add(header);
            headerRow.Children.Add(headerExtra);
            stack.Children.Add(headerRow);
        }
        else
        {
            stack.Children.Add(header);
        }
        if (hero is not null)
            stack.Children.Add(new Border { Child = hero, Margin = new Thickness(12, 4, 12, 0) });
        stack.Children.Add(new Border
        {
            Child = card,
            Margin = new Thickness(12, 4, 12, 12),
        });
        if (extraRow is not null)
            stack.Children.Add(extraRow);

        // Master popups never get automation buttons, and neither does a popup built without a
        // message bus.
        if (!isMaster && bus is not null)
        {
            var autoRow = BuildAutomateRow(vm, bus);
            if (autoRow is not null)
                stack.Children.Add(autoRow);
        }

        _popup = new ParamPopup(stack, placementTarget, persistent: false);

        card.CloseRequested += () => Close();
        // Enabled is cleared before onChanged runs, so the callback already sees the effect as
        // removed. Only after that is the popup closed.
        card.RemoveRequested += () =>
        {
            vm.Enabled = false;
            onChanged();
            Close();
        };
    }

    public bool IsOpen => _popup.IsOpen;

    public void Close() => _popup.Close();
    public event EventHandler<EventArgs>? Closed
    {
        add => _popup.Closed += value;
        remove => _popup.Closed -= value;
    }

    public void Open() => _popup.Open();

    private static StackPanel? BuildAutomateRow(EffectCardViewModel vm, IMessageBus bus)
    {
        // The index is taken before filtering, so it is the macro's position in the full vm.Macros
        // list. For example, macros [Filter, TranceGate, Wobble] give buttons carrying indices 1
        // and 2.
        var openable = vm.Macros
            .Select((m, i) => (Macro: m, Index: i))
            .Where(x => x.Macro.Kind is MacroKind.TranceGate or MacroKind.Wobble)
            .ToList();
        // Returning null lets the caller skip the row entirely instead of adding an empty panel.
        if (openable.Count == 0) return null;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Margin = new Avalonia.Thickness(12, 0, 12, 12);
        foreach (var (macro, gridIndex) in openable)
        {
            var btn = new Button
            {
                Content = $"⟡ Automate {macro.Label}",
                FontSize = 11,
                Padding = new Avalonia.Thickness(8, 3),
                Background = Brushes.Transparent,
                Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            };
            // Each button's handler publishes the effect slot together with its own macro index.
            var capturedIndex = gridIndex;
            btn.Click += (_, _) => bus.Publish(new AutomateParameterMessage(vm.Slot, capturedIndex));
            row.Children.Add(btn);
        }
        return row;
    }
}
