/*
 * Edits a private copy of a bar's strum steps through sixteen cells, in four groups of four, below
 * a header of play, audition, save and reset buttons and a hidden pattern-name prompt. Each cell's
 * pointer handlers change one step in the copy, rebuild that cell's visuals and raise StepChanged
 * with the whole array; PlayRequested is also raised when the audition toggle is on. A left press
 * on a sounding cell stores the drag start, moves turn vertical distance into velocity, and
 * release cycles the direction only if velocity ended where it began. Saving stores the current
 * steps under a trimmed name in UserStrumPatternStore.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Sequencer.Guitar;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Guitar;

/// <summary>
/// Compact 16-cell grid editor for a bar's strum pattern. Left-click cycles 
/// direction, vertical drag or the mouse wheel adjusts velocity, and right-click 
/// opens a technique context menu.
/// </summary>
internal sealed class StrumStepEditorOverlay : StackPanel
{
    /// <summary>
    /// CellWidth also sets the height of the velocity box and scales its fill in RenderCell, so
    /// changing it changes the velocity bar too.
    /// </summary>
    private const double CellWidth = 28;
    private const double CellHeight = 56;
    private const double CellGap = 2;
    private const double BeatGap = 8;

    /// <summary>
    /// Indexed 0 to 15 by the cell loop, so initialSteps must hold at least sixteen steps or
    /// building the cells throws. Entries are replaced, never edited in place.
    /// </summary>
    private readonly StrumStep[] _steps;
    private readonly Border[] _cells = new Border[16];
    /// <summary>
    /// Only filters the right-click menu; the tags and fill colours cover techniques whether or not
    /// they are in this set.
    /// </summary>
    private readonly IReadOnlySet<GuitarBassArticulation> _supportedTechniques;
    private readonly StackPanel _savePromptRow;
    private readonly TextBox _savePromptInput;

    /// <summary>
    /// Receives the overlay's own array, which later edits keep changing, not a snapshot.
    /// </summary>
    public event Action<StrumStep[]>? StepChanged;
    public event Action? ResetRequested;
    public event Action? CloseRequested;
    public event Action? PlayRequested;

    /// <summary>
    /// -1 means no drag is active. OnCellPressed sets it, OnCellMoved acts only for the matching
    /// cell, and OnCellReleased resets it.
    /// </summary>
    private int _draggingIndex = -1;
    private double _dragStartY;
    /// <summary>
    /// Velocity when the press began. Release compares against it to tell a click from a drag.
    /// </summary>
    private float _dragStartVelocity;
    private bool _auditionChanges;

    public StrumStepEditorOverlay(StrumStep[] initialSteps, IReadOnlySet<GuitarBassArticulation> supportedTechniques)
    {
        // The clone is a separate array, so replacing entries here leaves the caller's array
        // holding its original steps.
        _steps = (StrumStep[])initialSteps.Clone();
        _supportedTechniques = supportedTechniques;

        Orientation = Orientation.Vertical;
        Spacing = 16;
        MinWidth = 520;

        var header = new DockPanel { LastChildFill = true };
        var hint = new TextBlock
        {
            Text = "Edit bar strum — left-click: cycle direction · right-click: technique · drag: velocity",
            FontSize = 13,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Only raises the event; the overlay's own steps stay as they are until a listener acts.
        var resetButton = MakeIconButton("↺", "Reset this bar to the section default");
        resetButton.Click += (_, _) => ResetRequested?.Invoke();
        var saveButton = MakeIconButton("＋", "Save this pattern for reuse in other bars and tracks");
        saveButton.Click += (_, _) => ShowSavePrompt();

        var playButton = MakeIconButton("▶", "Play this strum sequence");
        playButton.Click += (_, _) => PlayRequested?.Invoke();
        var auditionToggle = new ToggleButton
        {
            Content = new TextBlock { Text = "♪", FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Padding = new Thickness(6, 2),
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
        };
        ToolTip.SetTip(auditionToggle, "Audition every change automatically");
        // The field is read by NotifyStepChanged on every edit, so toggling takes effect from the
        // next change.
        auditionToggle.IsCheckedChanged += (_, _) => _auditionChanges = auditionToggle.IsChecked == true;

        var rightControls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        rightControls.Children.Add(playButton);
        rightControls.Children.Add(auditionToggle);
        rightControls.Children.Add(saveButton);
        rightControls.Children.Add(resetButton);
        // The controls are docked right and added before the hint, so with LastChildFill the hint,
        // as the last child, takes the remaining width.
        DockPanel.SetDock(rightControls, Dock.Right);
        header.Children.Add(rightControls);
        header.Children.Add(hint);
        Children.Add(header);

        _savePromptInput = new TextBox
        {
            PlaceholderText = "Pattern name",
            FontSize = 13,
            MinWidth = 200,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Enter and Escape are handled here rather than in HandleKey, which steps aside for them
        // while the prompt is visible.
        _savePromptInput.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { CommitSave(); e.Handled = true; }
            else if (e.Key == Key.Escape) { HideSavePrompt(); e.Handled = true; }
        };
        var saveConfirm = MakeIconButton("✓", "Save pattern");
        saveConfirm.Click += (_, _) => CommitSave();
        var saveCancel = MakeIconButton("✕", "Cancel");
        saveCancel.Click += (_, _) => HideSavePrompt();

        _savePromptRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            IsVisible = false,
        };
        _savePromptRow.Children.Add(_savePromptInput);
        _savePromptRow.Children.Add(saveConfirm);
        _savePromptRow.Children.Add(saveCancel);
        Children.Add(_savePromptRow);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
        };

        // With gaps before cells 4, 8 and 12 the row holds 19 children. It is 16 × (28 + 2) + 3 ×
        // 8 = 504 px wide, inside the 520 px minimum.
        for (var i = 0; i < 16; i++)
        {
            // Beat gap before each new beat except the first.
            if (i > 0 && i % 4 == 0)
                row.Children.Add(new Border { Width = BeatGap });

            var cell = BuildCell(i);
            _cells[i] = cell;
            row.Children.Add(cell);
        }

        Children.Add(row);
    }

    private static Button MakeIconButton(string glyph, string tooltip)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = glyph, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Padding = new Thickness(6, 2),
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
        };
        ToolTip.SetTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// Routes a keyboard press to the overlay before the window's shortcut handler sees it.
    /// While the pattern-save prompt is visible, Escape and Enter belong to its input field —
    /// otherwise Escape would close the whole overlay and discard a half-typed name. Returns
    /// true when the overlay consumed the key.
    /// </summary>
    public bool HandleKey(Key key)
    {
        // The pattern reads as key is (Enter or Escape), so any other key while the prompt is open
        // falls through to the checks below.
        if (_savePromptRow.IsVisible && key is Key.Enter or Key.Escape)
            return false; // Let the prompt input's own KeyDown handler deal with it.
        if (key == Key.Escape)
        {
            CloseRequested?.Invoke();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Notifies listeners that a cell changed and, when auditioning is enabled, requests
    /// playback of the pattern.
    /// </summary>
    private void NotifyStepChanged()
    {
        StepChanged?.Invoke(_steps);
        if (_auditionChanges)
            PlayRequested?.Invoke();
    }

    private void ShowSavePrompt()
    {
        // Cleared on each show so a previous name never carries over.
        _savePromptInput.Text = string.Empty;
        _savePromptRow.IsVisible = true;
        _savePromptInput.Focus();
    }

    private void HideSavePrompt()
    {
        _savePromptRow.IsVisible = false;
        _savePromptInput.Text = string.Empty;
    }

    private void CommitSave()
    {
        var name = _savePromptInput.Text?.Trim();
        // A blank or whitespace-only name keeps the prompt open and puts focus back in the input
        // instead of saving.
        if (string.IsNullOrWhiteSpace(name)) { _savePromptInput.Focus(); return; }
        // Passes the live step array; the prompt is hidden only after the store call returns.
        UserStrumPatternStore.Add(name, _steps);
        HideSavePrompt();
    }

    private Border BuildCell(int index)
    {
        // Half the gap on each side makes neighbouring cells CellGap apart.
        var cell = new Border
        {
            Width = CellWidth,
            Height = CellHeight,
            Margin = new Thickness(CellGap / 2, 0, CellGap / 2, 0),
            CornerRadius = new CornerRadius(3),
            Background = Brush.Parse(KiwiPalette.Active.SurfaceRaised),
            BorderBrush = Brush.Parse(KiwiPalette.Active.Border),
            BorderThickness = new Thickness(1),
        };

        RenderCell(cell, index);

        // Each lambda captures its own index and cell, so handlers always edit the step they were
        // built for.
        cell.PointerPressed += (s, e) => OnCellPressed(index, cell, e);
        cell.PointerMoved += (s, e) => OnCellMoved(index, cell, e);
        // Release ignores which cell it fired on and works from _draggingIndex instead.
        cell.PointerReleased += (s, e) => OnCellReleased();
        cell.PointerWheelChanged += (s, e) => OnCellWheel(index, cell, e);

        return cell;
    }

    private void OnCellWheel(int index, Border cell, PointerWheelEventArgs e)
    {
        // Empty cells leave the wheel event unhandled, so it can bubble to the parent.
        if (_steps[index].Direction == StrumDirection.None) return;

        // Only the sign of the wheel delta counts, so each event moves velocity by exactly 0.05.
        // For example, 0.8 scrolled up becomes 0.85; at 1.0 the clamp holds it there.
        var delta = 0.05f * Math.Sign(e.Delta.Y);
        var newVelocity = Math.Clamp(_steps[index].Velocity + delta, 0.05f, 1f);
        
        // At a clamp limit nothing changed, so the event is consumed without a redraw or
        // notification.
        if (Math.Abs(newVelocity - _steps[index].Velocity) < 0.001f) { e.Handled = true; return; }

        _steps[index] = _steps[index] with { Velocity = newVelocity };
        RenderCell(cell, index);
        NotifyStepChanged();
        e.Handled = true;
    }

    /// <summary>
    /// Right press opens the menu. A left press on an empty cell fills it, and any other left press
    /// starts a drag.
    /// </summary>
    private void OnCellPressed(int index, Border cell, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(cell);

        if (point.Properties.IsRightButtonPressed)
        {
            ShowTechniqueMenu(index, cell);
            e.Handled = true;
            return;
        }

        // Left-click: if empty, add a down pluck stub; otherwise start a drag.
        if (_steps[index].Direction == StrumDirection.None)
        {
            // Filling an empty cell ends the press there; no drag starts, so the release that
            // follows finds no drag and does not also cycle the direction.
            _steps[index] = new StrumStep(StrumDirection.Down, 63, 0.8f)
            {
                Technique = GuitarBassArticulation.Sustain,
            };
            RenderCell(cell, index);
            NotifyStepChanged();
            e.Handled = true;
            return;
        }

        // Only the start state is recorded; the direction change, if any, waits for release.
        _draggingIndex = index;
        _dragStartY = point.Position.Y;
        _dragStartVelocity = _steps[index].Velocity;
        e.Handled = true;
    }

    private void OnCellMoved(int index, Border cell, PointerEventArgs e)
    {
        if (_draggingIndex != index)
            return;

        var y = e.GetPosition(cell).Y;
        // Upward movement raises velocity. Starting at 0.5, moving up 30 px gives 0.5 + 0.5 = 1.0,
        // and moving down 30 px gives 0.0, clamped to 0.05.
        var delta = (_dragStartY - y) / 60.0; // 60 px = full velocity range.
        var newVelocity = (float)Math.Clamp(_dragStartVelocity + delta, 0.05, 1.0);

        // Skips redraws and notifications for moves too small to change velocity.
        if (Math.Abs(newVelocity - _steps[index].Velocity) < 0.001f)
            return;

        _steps[index] = _steps[index] with { Velocity = newVelocity };
        RenderCell(cell, index);
        NotifyStepChanged();
    }

    private void OnCellReleased()
    {
        if (_draggingIndex < 0)
            return;

        var index = _draggingIndex;
        // A click without real vertical drag cycles the direction.
        if (Math.Abs(_steps[index].Velocity - _dragStartVelocity) < 0.001f)
        {
            // Cycles Down to Up to an empty step. Any other direction becomes Down, though an
            // empty cell never starts a drag.
            _steps[index] = _steps[index].Direction switch
            {
                StrumDirection.Down => _steps[index] with { Direction = StrumDirection.Up },
                StrumDirection.Up => StrumStep.Empty,
                _ => _steps[index] with { Direction = StrumDirection.Down },
            };
            // Uses the stored cell because release carries no cell argument.
            RenderCell(_cells[index], index);
            NotifyStepChanged();
        }
        _draggingIndex = -1;
    }

    /// <summary>
    /// The menu is rebuilt on every right-click, listing supported techniques in enum order and
    /// then the hold toggle.
    /// </summary>
    private void ShowTechniqueMenu(int index, Border anchor)
    {
        var menu = new ContextMenu();
        foreach (var tech in Enum.GetValues<GuitarBassArticulation>())
        {
            // Filter based on the active instrument's supported articulations.
            if (!_supportedTechniques.Contains(tech)) continue;

            var item = new MenuItem
            {
                Header = tech.ToString(),
                FontSize = 13,
            };
            item.Click += (_, _) =>
            {
                // An empty cell becomes a down stroke so the chosen technique is audible.
                var current = _steps[index];
                if (current.Direction == StrumDirection.None)
                    current = new StrumStep(StrumDirection.Down, 63, 0.8f);
                // The with expression replaces only Technique and keeps direction, velocity and
                // sustain.
                _steps[index] = current with { Technique = tech };
                RenderCell(anchor, index);
                NotifyStepChanged();
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var holdItem = new MenuItem
        {
            Header = _steps[index].Sustain == SustainMode.Hold ? "✓ Hold (let ring)" : "Hold (let ring)",
            FontSize = 13,
        };
        holdItem.Click += (_, _) =>
        {
            // An empty cell becomes a down stroke so the hold applies to a sounding step.
            var current = _steps[index];
            if (current.Direction == StrumDirection.None)
                current = new StrumStep(StrumDirection.Down, 63, 0.8f);
            // This toggles between Hold and Default. Any other sustain value, if present, switches
            // to Hold because it is not equal to Hold.
            _steps[index] = current with
                {
                    Sustain = current.Sustain == SustainMode.Hold ? SustainMode.Default : SustainMode.Hold,
                };
                RenderCell(anchor, index);
                NotifyStepChanged();
            };
        menu.Items.Add(holdItem);
        menu.Open(anchor);
    }

    /// <summary>
    /// Replaces the cell's whole child panel on each call, so every visual comes from the current
    /// step alone.
    /// </summary>
    private void RenderCell(Border cell, int index)
    {
        var step = _steps[index];

        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 1,
        };


        // Direction indicator.
        var dirText = step.Direction switch
        {
            StrumDirection.Down => "▼",
            StrumDirection.Up => "▲",
            _ => "·",
        };
        panel.Children.Add(new TextBlock
        {
            Text = dirText,
            FontSize = 13,
            Foreground = step.Direction == StrumDirection.None
                ? Brush.Parse(KiwiPalette.Active.TextSecondary)
                : Brush.Parse(KiwiPalette.Active.Accent),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
        });

        // Velocity bar.
        var velocityBox = new Border
        {
            Width = CellWidth - 6,
            Height = CellWidth,
            Background = Brush.Parse(KiwiPalette.Active.Bg),
            CornerRadius = new CornerRadius(2),
        };

        // Empty steps show a bare box with no fill, whatever velocity they hold.
        if (step.Direction != StrumDirection.None)
        {
            // The fill grows from the bottom in proportion to velocity: 0.5 fills 14 of 28 px, and
            // the 0.05 minimum still shows 1.4 px.
            var fillHeight = CellWidth * step.Velocity;
            velocityBox.Child = new Border
            {
                Width = CellWidth - 6,
                Height = fillHeight,
                Background = TechniqueBrush(step.Technique),
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Bottom,
            };
        }

        panel.Children.Add(velocityBox);

        // Technique tag.
        var tag = TechniqueTag(step.Technique, step.Direction != StrumDirection.None);
        // Only sounding steps get the marker, so a silent step with a Hold value shows nothing.
        if (step.Direction != StrumDirection.None && step.Sustain == SustainMode.Hold)
            tag += "…"; // Marks a step that holds (lets the previous chord ring) instead of decaying.
        panel.Children.Add(new TextBlock
        {
            Text = tag,
            FontSize = 11,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        cell.Child = panel;
    }

    private static string TechniqueTag(GuitarBassArticulation t, bool active)
    {
        // Empty steps get no tag. Techniques not listed below also fall to an empty tag.
        if (!active) return "";
        return t switch
        {
            GuitarBassArticulation.Sustain => "O",
            GuitarBassArticulation.PalmMute => "PM",
            GuitarBassArticulation.Muted => "M",
            GuitarBassArticulation.Scratch => "X",
            GuitarBassArticulation.Slap => "S",
            GuitarBassArticulation.NaturalHarmonic => "H",
            GuitarBassArticulation.SlideUp => "S↑",
            GuitarBassArticulation.SlideDown => "S↓",
            GuitarBassArticulation.PullOff => "L",
            GuitarBassArticulation.Bow => "B",
            _ => "",
        };
    }

    /// <summary>
    /// The muting techniques share the secondary text colour, Slap uses the palette's Poor colour
    /// rather than an Active one, and every other technique uses the accent.
    /// </summary>
    private static IBrush TechniqueBrush(GuitarBassArticulation t) => t switch
    {
        GuitarBassArticulation.Muted => Brush.Parse(KiwiPalette.Active.TextSecondary),
        GuitarBassArticulation.PalmMute => Brush.Parse(KiwiPalette.Active.TextSecondary),
        GuitarBassArticulation.Scratch => Brush.Parse(KiwiPalette.Active.TextSecondary),
        GuitarBassArticulation.Slap => Brush.Parse(KiwiPalette.Poor),
        _ => Brush.Parse(KiwiPalette.Active.Accent),
    };
}
