/*
 * Supplies the three compose panes of the wind editor: Compose, Resume, and Improve, which is
 * handed off to ImproveComposePane. The Compose pane puts a three-way source toggle over a content
 * host and swaps in one of three panels built up front, writing the chosen source back to the
 * toolbar's view model. Each apply handler clears the toolbar error, then either generates over
 * the whole pattern with MelodyGenerationService or hands the toolbar and editor to
 * PatternGeneratorService. Any exception ends up as an "Apply failed" message in the toolbar
 * rather than propagating.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Tortarix.Generative;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Instruments.Shared.ComposeTools;
using Tortarix.UI.Instruments.Wind.Tools;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Harmony.Melody;
using Tortarix.UI.Harmony.Grading;
using Avalonia.Threading;

using MelodySource = Tortarix.UI.Instruments.Shared.ComposeTools.MelodySource;

namespace Tortarix.UI.Instruments.Wind.Tools;

/// <summary>Compose panes for the wind editor.
/// Compose is organised by <b>Source</b> (toggle at the top): Pick a style /
/// From chords / Describe.
/// Wind has no strum or chord-shape picker — one note at a time.</summary>
internal sealed class WindComposePanes : IComposePanes
{
    /// <summary>
    /// Services passed in once by the constructor; _toolbar supplies the shared view model plus the
    /// error display every handler reports to.
    /// </summary>
    private readonly CompositionService _compositionService;
    private readonly WindEditor _editor;
    private readonly MelodyGenerationService _melodyGeneration;
    private readonly PatternGeneratorService _patternGeneration;
    private readonly MelodyGradingService _melodyGrading;
    private readonly HarmonicChordStripService _chordStrip;
    private readonly GeneratorPanel _toolbar;

    public WindComposePanes(
        WindEditor editor,
        MelodyGenerationService melodyGeneration,
        PatternGeneratorService patternGeneration,
        CompositionService compositionService,
        MelodyGradingService melodyGrading,
        HarmonicChordStripService chordStrip,
        GeneratorPanel toolbar)
    {
        _editor = editor;
        _melodyGeneration = melodyGeneration;
        _patternGeneration = patternGeneration;
        _compositionService = compositionService;
        _melodyGrading = melodyGrading;
        _chordStrip = chordStrip;
        _toolbar = toolbar;
    }

    /// <summary>
    /// Each call builds new controls, so a pane rebuilt later starts from what the view model holds
    /// now.
    /// </summary>
    public Control BuildBoilerplate() => BuildBoilerplatePane();
    public Control BuildResume() => BuildContinuationContent();
    public Control BuildImprove() => new ImproveComposePane(
        _editor, _chordStrip, _melodyGrading, _toolbar).Build();

    // ── Compose pane: Source toggle + content + Advanced ──────────

    private Control BuildBoilerplatePane()
    {
        // The label order here must match IndexToMelodySource and MelodySourceToIndex.
        var pill = new KiwiToggleGroup();
        pill.SetItems("Pick a style", "From chords", "Describe");
        ComposePaneBuilders.SetPillTooltips(pill,
            "Fast and offline. Pick a melodic flavor — locked notes are preserved.",
            "Build a melody over the section's chord progression.",
            "Type what you want and let the model generate a matching line.");
        // The first selection comes from the view model, so a rebuilt pane reopens on the source
        // that was last chosen.
        pill.SelectedIndex = MelodySourceToIndex(_toolbar.VM.MelodySource);

        var outer = new StackPanel();
        outer.Children.Add(ComposePaneBuilders.BuildHeader(null, pill));

        var pickStylePanel = BuildPickStylePanel();
        var fromChordsPanel = BuildFromChordsPanel();
        // All three panels are built once and only swapped, so whatever the user set in one
        // survives a toggle away and back.
        var describePanel = BuildDescribePanel();

        var contentHost = new ContentControl { Margin = new Avalonia.Thickness(0, 4, 0, 0) };

        // Keeps the view model and the shown panel in step; an unknown source falls back to the
        // Pick a style panel.
        void ApplyMode()
        {
            var mode = IndexToMelodySource(pill.SelectedIndex);
            _toolbar.VM.MelodySource = mode;
            contentHost.Content = mode switch
            {
                MelodySource.PickStyle => pickStylePanel as Control,
                MelodySource.FromChords => fromChordsPanel,
                MelodySource.DescribeInWords => describePanel,
                _ => pickStylePanel,
            };
        }

        pill.SelectionChanged = _ => ApplyMode();
        // Called once right away so the host has content before the first toggle.
        ApplyMode();
        outer.Children.Add(contentHost);

        outer.Children.Add(ComposePaneBuilders.BuildAdvancedSection(_toolbar.VM));
        return outer;
    }

    /// <summary>
    /// Inverse of MelodySourceToIndex, e.g. 1 maps to FromChords and back; any index outside 0 to 2
    /// falls back to PickStyle.
    /// </summary>
    private static MelodySource IndexToMelodySource(int i) => i switch
    {
        0 => MelodySource.PickStyle,
        1 => MelodySource.FromChords,
        2 => MelodySource.DescribeInWords,
        _ => MelodySource.PickStyle,
    };

    private static int MelodySourceToIndex(MelodySource s) => s switch
    {
        MelodySource.PickStyle => 0,
        MelodySource.FromChords => 1,
        MelodySource.DescribeInWords => 2,
        _ => 0,
    };

    private StackPanel BuildPickStylePanel()
    {
        var panel = new StackPanel();
        // One card per MelodyApproach value, laid out two per row; ApproachInfos needs an entry
        // for every value.
        var cards = Enum.GetValues<MelodyApproach>()
            .Select(a =>
            {
                var captured = a;
                var info = ComposePaneBuilders.ApproachInfos[captured];
                return ComposePaneBuilders.BuildStyleCard(info.Title, info.Subtitle,
                    () => ApplyMelodyApproach(captured));
            })
            .ToList();
        panel.Children.Add(ComposePaneBuilders.BuildCardGrid(cards, 2));
        return panel;
    }

    /// <summary>Tap-to-apply handler for a wind style card —
    /// regenerates the whole pattern from the picked melodic flavor.</summary>
    private void ApplyMelodyApproach(MelodyApproach approach)
    {
        try
        {
            _toolbar.ClearError();
            // The approach is stored before the pattern check, so the pick is kept even when
            // nothing is loaded.
            _toolbar.VM.Approach = approach;
            var pattern = _editor.Pattern;
            if (pattern == null)
            {
                _toolbar.ShowError("No pattern loaded.");
                return;
            }
            // The range runs from tick 0 to the pattern's length, so the whole pattern is
            // regenerated.
            _melodyGeneration.GenerateFromChords(
                _editor, approach, 0L, pattern.LengthTicks);
        }
        catch (Exception ex) { _toolbar.ShowError($"Apply failed: {ex.Message}"); }
    }

    private StackPanel BuildFromChordsPanel()
    {
        var vm = _toolbar.VM;
        var panel = new StackPanel { Margin = new Avalonia.Thickness(12, 4), Spacing = 4 };
        panel.Children.Add(ComposePaneBuilders.BuildVarietySlider(vm));
        panel.Children.Add(ComposePaneBuilders.BuildApplyButton("Lay it down", ApplyFromChordsAsync));
        return panel;
    }

    /// <summary>
    /// This is async void so it can serve as a button callback; without the catch, a failure after
    /// the await would escape to the UI thread instead of reaching the toolbar error.
    /// </summary>
    private async void ApplyFromChordsAsync()
    {
        try
        {
            _toolbar.ClearError();
            await _patternGeneration.RunFromChordsAsync(_toolbar, _editor);
        }
        catch (Exception ex) { _toolbar.ShowError($"Apply failed: {ex.Message}"); }
    }

    private StackPanel BuildDescribePanel()
    {
        var vm = _toolbar.VM;
        var panel = new StackPanel { Margin = new Avalonia.Thickness(12, 4), Spacing = 4 };
        // The prompt box and the button share this handler, so the blank-prompt check covers both.
        panel.Children.Add(ComposePaneBuilders.BuildPromptBox(vm, ApplyDescribeAsync));
        panel.Children.Add(ComposePaneBuilders.BuildVarietySlider(vm));
        panel.Children.Add(ComposePaneBuilders.BuildApplyButton("Lay it down", ApplyDescribeAsync));
        return panel;
    }

    private async void ApplyDescribeAsync()
    {
        try
        {
            _toolbar.ClearError();
            // A blank or whitespace-only prompt stops here with a message, and no generation runs.
            if (string.IsNullOrWhiteSpace(_toolbar.VM.Prompt))
            {
                _toolbar.ShowError("Type a description first.");
                return;
            }
            await _patternGeneration.RunFromDescriptionAsync(_toolbar, _editor);
        }
        catch (Exception ex) { _toolbar.ShowError($"Apply failed: {ex.Message}"); }
    }

    // ── Resume pane ───────────────────────────────────────────────

    private Control BuildContinuationContent()
    {
        // The Resume pane has no source toggle, only its two sliders and a button that continues
        // past the last notes.
        var panel = new StackPanel { Margin = new Avalonia.Thickness(12, 0) };
        var vm = _toolbar.VM;
        panel.Children.Add(ComposePaneBuilders.InfoLabel(
            "Continue from where the notes end — keeps the same phrases and motifs."));
        panel.Children.Add(ComposePaneBuilders.BuildVarietySlider(vm));
        panel.Children.Add(ComposePaneBuilders.BuildContinuationLengthSlider(vm));
        panel.Children.Add(ComposePaneBuilders.BuildApplyButton("Resume", ApplyContinuationAsync));
        return panel;
    }

    private async void ApplyContinuationAsync()
    {
        try
        {
            _toolbar.ClearError();
            // Same error handling as the other apply handlers: clear first, and any exception is
            // shown in the toolbar.
            await _patternGeneration.RunContinuationAsync(_toolbar, _editor);
        }
        catch (Exception ex) { _toolbar.ShowError($"Apply failed: {ex.Message}"); }
    }
}
