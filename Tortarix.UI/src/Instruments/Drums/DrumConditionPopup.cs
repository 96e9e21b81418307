/*
 * Builds a popup that edits the selected drum step's condition and writes each change back through
 * the view model. The constructor copies the view model's primary condition into a working field.
 * It then builds one button per condition kind, a pass and cycle stepper row, an invert toggle and
 * five link buttons, and wraps the panel in a ParamPopup. Each click replaces the working
 * condition with a modified copy and calls Commit. Commit pushes the copy to the view model and
 * then runs Refresh, which recolours the selected buttons, shows the stepper only for the
 * every-Nth kind and disables invert when there is no rule.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Tortarix.Sequencer.Drums;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>
/// The dialog that writes a step's firing rule: which kind of rule decides whether the step
/// plays, whether that rule is flipped, and for the every-Nth rule which pass of how long a
/// cycle it fires on. It also sets whether the step shares its chance roll with its linked
/// steps.
/// </summary>
internal sealed class DrumConditionPopup
{
    private readonly StackPanel _everyRow;
    private readonly TextBlock _everyValue;
    private readonly Button _invert;
    /// <summary>
    /// One row per kind, in the order DrumConditionLabels.All yields them, so Refresh can find the
    /// button to highlight for the current kind.
    /// </summary>
    private readonly List<KindRow> _kinds = [];
    private readonly ParamPopup _popup;
    private readonly List<LinkRow> _links = [];
    private readonly DrumStepEditorViewModel _vm;
    /// <summary>
    /// Working copy of the condition. Every setter builds a new value from it with a
    /// with-expression instead of changing it in place.
    /// </summary>
    private DrumStepCondition _condition;

    public DrumConditionPopup(DrumStepEditorViewModel vm, Control placementTarget)
    {
        _vm = vm;
        // Read once here. Later changes to the view model's condition are not picked up, and each
        // commit overwrites the selection with this copy.
        _condition = vm.PrimaryCondition;

        var panel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Vertical,
            Spacing = 4,
            Margin = new Avalonia.Thickness(12),
        };
        panel.Children.Add(
            new TextBlock
            {
                Text = "Play this step…",
                FontSize = 13,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
            }
        );

        foreach (var kind in DrumConditionLabels.All)
        {
            var button = KindButton(DrumConditionLabels.Name(kind));
            // Each handler keeps its own copy of the kind, so a click sets the kind of the button
            // it was made for.
            var captured = kind;
            button.Click += (_, _) => SetKind(captured);
            _kinds.Add(new KindRow(kind, button));
            panel.Children.Add(button);
        }

        _everyValue = new TextBlock
        {
            FontSize = 11,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            MinWidth = 44,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
        };
        var earlier = SmallButton("−", "An earlier pass of the cycle");
        var later = SmallButton("+", "A later pass of the cycle");
        var shorter = SmallButton("−", "A shorter cycle");
        var longer = SmallButton("+", "A longer cycle");
        earlier.Click += (_, _) => StepNth(-1);
        later.Click += (_, _) => StepNth(+1);
        shorter.Click += (_, _) => StepOf(-1);
        longer.Click += (_, _) => StepOf(+1);

        _everyRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        _everyRow.Children.Add(Caption("pass"));
        _everyRow.Children.Add(earlier);
        _everyRow.Children.Add(later);
        _everyRow.Children.Add(_everyValue);
        _everyRow.Children.Add(Caption("of"));
        _everyRow.Children.Add(shorter);
        _everyRow.Children.Add(longer);
        panel.Children.Add(_everyRow);

        _invert = KindButton("Except — flip the rule");
        _invert.Click += (_, _) => SetInvert(!_condition.Invert);
        panel.Children.Add(_invert);

        panel.Children.Add(
            new TextBlock
            {
                Text = "Play as one gesture with…",
                FontSize = 13,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Margin = new Avalonia.Thickness(0, 6, 0, 0),
                Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
            }
        );
        var linkRows = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4,
        };
        // Link values run from 0 to 4 inclusive, making five buttons. Value 0 means the step rolls
        // its own chance.
        for (byte link = 0; link <= 4; link++)
        {
            var button = SmallButton(
                DrumConditionLabels.LinkName(link),
                link == 0
                    ? "This step rolls its own chance"
                    : "Share one chance roll with every step marked " + DrumConditionLabels.LinkLetter(link)
            );
            // The copy is needed because a for-loop variable is shared by every iteration. Without
            // it, each handler would see the final value 5 once the loop ends.
            var captured = link;
            button.Click += (_, _) => SetLink(captured);
            _links.Add(new LinkRow(link, button));
            linkRows.Children.Add(button);
        }

        panel.Children.Add(linkRows);

        _popup = new ParamPopup(panel, placementTarget, false);
        // Refresh runs before the popup is first opened, so the buttons already show the incoming
        // condition.
        Refresh();
    }

    public void Open() => _popup.Open();

    private void SetKind(DrumStepConditionKind kind)
    {
        // Choosing Always resets the rule to its plain form and keeps only the link. Any other
        // kind keeps the current flags and counts, with the counts brought into range.
        _condition =
            kind == DrumStepConditionKind.Always
                ? new DrumStepCondition(DrumStepConditionKind.Always, false, 1, 1, _condition.Link)
                : _condition with
                {
                    Kind = kind,
                    Nth = Nth(),
                    Of = Of(),
                };
        // For example, switching a condition stored as 0 of 0 to every-Nth stores 1 of 2, because
        // Nth() and Of() lift the counts to their minimums.
        Commit();
    }

    /// <summary>
    /// Refresh already disables this button when there is no rule. The guard below still keeps a
    /// flag from being set on a rule-less condition.
    /// </summary>
    private void SetInvert(bool invert)
    {
        if (!_condition.HasRule) // without a rule there is nothing to flip
        {
            return;
        }
        _condition = _condition with { Invert = invert };
        Commit();
    }

    private void SetLink(byte link)
    {
        _condition = _condition with { Link = link };
        Commit();
    }

    /// <summary>
    /// Moves the pass within the current cycle and clamps it to 1 through the cycle length.
    /// Example: at 3 of 4, one + gives 4 of 4, and a second + leaves 4 of 4. At 1, − stays at 1. Of
    /// is written as well, so a raised minimum is stored.
    /// </summary>
    private void StepNth(int delta)
    {
        var of = Of();
        _condition = _condition with { Nth = (byte)Math.Clamp(Nth() + delta, 1, of), Of = of };
        Commit();
    }

    /// <summary>
    /// The cycle length stays between 2 and 8, and the pass is pulled down if it would exceed the
    /// new length. Example: 5 of 5 made shorter becomes 4 of 4. At 8, + leaves 8 of 8.
    /// </summary>
    private void StepOf(int delta)
    {
        var of = (byte)Math.Clamp(Of() + delta, 2, 8);
        _condition = _condition with { Of = of, Nth = Math.Clamp(Nth(), (byte)1, of) };
        Commit();
    }

    /// <summary>
    /// Treats a stored 0 as pass 1 without changing the field.
    /// </summary>
    private byte Nth() => Math.Max((byte)1, _condition.Nth);

    /// <summary>
    /// Treats a stored 0 or 1 as a cycle of 2, so an unset condition shows as 1 of 2.
    /// </summary>
    private byte Of() => Math.Max((byte)2, _condition.Of);

    /// <summary>
    /// The view model is updated first, and the display is redrawn from the same value afterwards.
    /// </summary>
    private void Commit()
    {
        _vm.SetSelectedCondition(_condition);
        Refresh();
    }

    /// <summary>
    /// Kind and invert buttons that are not selected use the secondary text colour. Link buttons
    /// that are not selected use the primary text colour.
    /// </summary>
    private void Refresh()
    {
        foreach (var row in _kinds)
        {
            var selected = row.Kind == _condition.Kind;
            row.Button.Background = KiwiStyle.MakeBrush(
                selected ? KiwiPalette.Active.Accent : KiwiPalette.Active.Surface
            );
            row.Button.Foreground = KiwiStyle.MakeBrush(
                selected ? KiwiPalette.Active.Bg : KiwiPalette.Active.TextSecondary
            );
        }

        foreach (var row in _links)
        {
            var selected = row.Link == _condition.Link;
            row.Button.Background = KiwiStyle.MakeBrush(
                selected ? KiwiPalette.Active.Accent : KiwiPalette.Active.Surface
            );
            row.Button.Foreground = KiwiStyle.MakeBrush(
                selected ? KiwiPalette.Active.Bg : KiwiPalette.Active.TextPrimary
            );
        }

        // The stepper row is only meaningful for the every-Nth kind, so it is hidden for every
        // other kind.
        _everyRow.IsVisible = _condition.Kind == DrumStepConditionKind.EveryNth;
        _everyValue.Text = $"{Nth()} of {Of()}";
        // Matches the guard in SetInvert, so the flip cannot be toggled on a condition without a
        // rule.
        _invert.IsEnabled = _condition.HasRule;
        _invert.Background = KiwiStyle.MakeBrush(
            _condition.Invert ? KiwiPalette.Active.Accent : KiwiPalette.Active.Surface
        );
        _invert.Foreground = KiwiStyle.MakeBrush(
            _condition.Invert ? KiwiPalette.Active.Bg : KiwiPalette.Active.TextSecondary
        );
    }

    /// <summary>
    /// Full-width, left-aligned row button. It is not focusable, so clicking it does not take
    /// keyboard focus. Its colours are left to Refresh.
    /// </summary>
    private static Button KindButton(string text)
    {
        return new Button
        {
            Content = text,
            FontSize = 13,
            Padding = new Avalonia.Thickness(10, 3),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            CornerRadius = new Avalonia.CornerRadius(8),
            BorderThickness = new Avalonia.Thickness(0),
            Focusable = false,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
    }

    /// <summary>
    /// Sets its own surface colours. Refresh later recolours the link buttons, while the stepper
    /// buttons keep these colours.
    /// </summary>
    private static Button SmallButton(string glyph, string tooltip)
    {
        var button = new Button
        {
            Content = glyph,
            FontSize = 13,
            Padding = new Avalonia.Thickness(6, 0),
            MinWidth = 22,
            Focusable = false,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Surface),
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(8),
        };
        ToolTip.SetTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// Small secondary-coloured label, used for the words around the pass counter.
    /// </summary>
    private static TextBlock Caption(string text) =>
        new()
        {
            Text = text,
            FontSize = 11,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

    /// <summary>
    /// Pairs each kind with its button so Refresh can compare it against the current kind.
    /// </summary>
    private sealed record KindRow(DrumStepConditionKind Kind, Button Button);

    /// <summary>
    /// Pairs each link value with its button so Refresh can highlight the current link.
    /// </summary>
    private sealed record LinkRow(byte Link, Button Button);
}
