/*
 * Provides a toolbar that drives contour-based note generation against whichever melodic editor is
 * assigned to ActiveEditor. The overlay and the panel share one view model, so the shape drawn or
 * loaded from a preset is what Generate and Refine turn into a contour. Generate asks the
 * generation service for preview notes tagged with a fresh generation id, then stores that id and
 * the notes back in the view model. Refine regenerates under the same id, Apply keeps the preview,
 * and Cancel or Clear remove it through the service. Refine and Apply stay disabled until a
 * non-empty preview exists, and Apply and Cancel raise CloseRequested.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Tortarix.Generative;
using Tortarix.Generative.Contour;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Instruments.Shared;

namespace Tortarix.UI.Instruments.Contour;

/// <summary>
/// Floating panel for the contour generator tool. Contains mode toggle,
/// preset picker, generate/refine/apply/cancel buttons, and a contour overlay.
/// </summary>
internal sealed class ContourEditorPanel : UserControl
{
    private readonly ContourGenerationService _generationService;
    /// <summary>
    /// Shared with Overlay, so points drawn on the overlay are what BuildContour reads, and presets
    /// loaded here appear on the overlay.
    /// </summary>
    private readonly ContourCanvasViewModel _vm = new();
    /// <summary>
    /// Starts as Notes to match notesRadio being checked initially.
    /// </summary>
    private ContourMode _selectedMode = ContourMode.Notes;

    private readonly Button _applyButton;
    private readonly KiwiComboBox _presetPicker;
    private readonly Button _cancelButton;
    private readonly Button _generateButton;
    private readonly Button _refineButton;

    public ContourEditorPanel(ContourGenerationService generationService)
    {
        _generationService = generationService;

        Overlay = new ContourOverlay(_vm);
        var sub = new SolidColorBrush(Color.Parse(KiwiPalette.SubText0));

        _presetPicker = new KiwiComboBox { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0) };
        foreach (var p in Enum.GetValues<ContourPreset>())
            _presetPicker.Items.Add(p);
        // Choosing a preset replaces the contour in the view model; a selection that is not a
        // ContourPreset, such as an empty one, is ignored.
        _presetPicker.SelectionChanged += (_, _) =>
        {
            if (_presetPicker.SelectedItem is ContourPreset selected)
                _vm.LoadPreset(selected);
        };

        var notesRadio = new RadioButton
        {
            Content = "Notes",
            IsChecked = true,
            FontSize = 13,
            Focusable = false,
            GroupName = "ContourMode",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0)
        };
        var chordsRadio = new RadioButton
        {
            Content = "Chords",
            FontSize = 13,
            Focusable = false,
            GroupName = "ContourMode",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0)
        };
        // Only notesRadio is watched; because both radios share a group, checking Chords unchecks
        // Notes and this handler then picks Chords.
        notesRadio.IsCheckedChanged += (_, _) =>
            _selectedMode = notesRadio.IsChecked == true ? ContourMode.Notes : ContourMode.Chords;

        _generateButton = MakeButton("Generate notes", OnGenerate);
        _refineButton = MakeButton("Refine", OnRefine);
        _applyButton = MakeButton("Apply", OnApply);
        _cancelButton = MakeButton("Cancel", OnCancel);

        // Both start disabled because no preview exists yet; the PropertyChanged handler below
        // enables them once one does.
        _refineButton.IsEnabled = false;
        _applyButton.IsEnabled = false;

        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ContourCanvasViewModel.PreviewNotes))
            {
                // A null list and an empty list both count as no preview.
                var hasPreview = _vm.PreviewNotes is { Count: > 0 };
                _refineButton.IsEnabled = hasPreview;
                _applyButton.IsEnabled = hasPreview;
            }
        };

        var row1 = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 4) };
        row1.Children.Add(notesRadio);
        row1.Children.Add(chordsRadio);
        row1.Children.Add(MakeLabel("Preset:", sub));
        row1.Children.Add(_presetPicker);
        row1.Children.Add(_generateButton);
        row1.Children.Add(_refineButton);
        row1.Children.Add(_applyButton);
        row1.Children.Add(_cancelButton);
        row1.Children.Add(MakeButton("Clear", OnClear));

        Content = row1;
        Background = new SolidColorBrush(Color.Parse(KiwiPalette.Surface));
    }

    public IMelodicEditor? ActiveEditor { get; set; }
    public ContourOverlay Overlay { get; }

    public event Action? CloseRequested;

    // ── Helpers ──────────────────────────────────────────────────────────

    private static Button MakeButton(string text, Action onClick)
    {
        var btn = new Button
        {
            Content = text,
            FontSize = 13,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0)
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    private static TextBlock MakeLabel(string text, IBrush brush) => new()
    {
        Text = text, FontSize = 13, Foreground = brush,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0)
    };

    // ── Actions ──────────────────────────────────────────────────────────

    private void OnApply()
    {
        // Without both an editor and an active generation, the click does nothing and the panel
        // stays open.
        if (ActiveEditor is null || _vm.ActiveGenerationId is not { } id) return;
        _generationService.Apply(ActiveEditor, id);
        // Once the id is dropped, a later Generate or Cancel will not remove these notes from the
        // pattern.
        _vm.ActiveGenerationId = null;
        _vm.PreviewNotes = null;
        _vm.Clear();
        CloseRequested?.Invoke();
    }

    private void OnCancel()
    {
        // The panel closes even with no active generation; notes are removed from the pattern only
        // when both the id and an editor exist.
        if (_vm.ActiveGenerationId is { } id && ActiveEditor is not null)
        {
            _generationService.Cancel(ActiveEditor, id);
            ActiveEditor.RefreshAll();
        }
        _vm.ActiveGenerationId = null;
        _vm.PreviewNotes = null;
        _vm.Clear();
        CloseRequested?.Invoke();
    }

    private void OnClear()
    {
        // Unlike Cancel, this method does not itself null ActiveGenerationId or PreviewNotes, and
        // it keeps the panel open.
        if (_vm.ActiveGenerationId is { } id && ActiveEditor is not null)
            _generationService.Cancel(ActiveEditor, id);
        _vm.Clear();
        ActiveEditor?.RefreshAll();
    }

    private void OnGenerate()
    {
        // Generation needs an editor and at least one drawn point, or the click is ignored.
        if (ActiveEditor is null || !_vm.HasPoints) return;

        // Removing the previous preview first makes repeated Generate clicks replace the notes
        // rather than stack them.
        if (_vm.ActiveGenerationId is { } oldId)
            _generationService.Cancel(ActiveEditor, oldId);

        // The "N" format gives 32 hex digits with no hyphens; this id tags every preview note
        // written in this run.
        var id = Guid.NewGuid().ToString("N");
        var contour = _vm.BuildContour();

        // The pitch range comes from the overlay's LowMidi and HighMidi, not from the editor.
        var notes = _generationService.Generate(
            contour, _selectedMode, ActiveEditor,
            Overlay.LowMidi, Overlay.HighMidi,
            id);

        // Setting PreviewNotes raises the change that enables Refine and Apply.
        _vm.ActiveGenerationId = id;
        _vm.PreviewNotes = notes;
        ActiveEditor.RefreshAll();
    }

    private void OnRefine()
    {
        // Refine reuses the active id, so the service removes and rewrites the same preview notes.
        if (ActiveEditor is null || _vm.ActiveGenerationId is not { } activeId) return;

        var contour = _vm.BuildContour();
        var locked = new HashSet<int>();
        // No notes are locked individually yet — the whole contour is being refined.

        var notes = _generationService.Refine(
            contour, _selectedMode, ActiveEditor,
            Overlay.LowMidi, Overlay.HighMidi,
            activeId, locked);

        _vm.PreviewNotes = notes;
        // The editor is redrawn so the replaced notes in the pattern become visible.
        ActiveEditor.RefreshAll();
    }
}
