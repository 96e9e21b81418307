using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Catalog.Patterns;
using Tortarix.Generative;
using Tortarix.Generative.Background;
using Tortarix.Generative.Bass;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Background;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Harmony.Grading;
using Tortarix.UI.Harmony.Melody;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Instruments.Shared.ComposeTools;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.Piano.Tools;

/// <summary>
/// Compose sub-panes (Boilerplate / Resume / Improve) for the piano. Boilerplate shows
/// an intent row (Melody / Chord progression) over a row of method pills (Pick a style /
/// From chords / Describe / Background). Resume toggles between melody continuation and
/// a chord progression laid down at the insert cursor. Improve hosts the shared improve pane.
/// </summary>
internal sealed class PianoComposePanes : IComposePanes
{
    private readonly BackgroundGenerationService _backgroundGeneration;
    private readonly HarmonicChordStripService _chordStrip;
    private readonly CompositionService _compositionService;
    private readonly PianoEditor _editor;
    private readonly GenreService _genreService;
    private readonly MelodyGenerationService _melodyGeneration;
    private readonly PatternGeneratorService _patternGeneration;
    private readonly PatternStore _patternStore;
    private readonly ProjectService _projectService;
    private readonly MelodyGradingService _melodyGrading;
    private readonly GeneratorPanel _toolbar;
    private ChordProgressionDefinition? _resumeSelectedProgression;
    private Border? _resumeSelectedProgressionBorder;

    /// <summary>The track the background pad stays clear of — null when none is chosen.</summary>
    private string? _directionTrackId;

    /// <summary>The track whose rhythm sets the background pad's note density — null when none is chosen.</summary>
    private string? _movementTrackId;

    /// <summary>One bass-line card — a pattern type plus its display copy.</summary>
    private sealed record BassLineCard(BassPatternType Type, string Title, string Subtitle);

    public PianoComposePanes(
        PianoEditor editor,
        MelodyGenerationService melodyGeneration,
        BackgroundGenerationService backgroundGeneration,
        PatternGeneratorService patternGeneration,
        PatternStore patternStore,
        ProjectService projectService,
        CompositionService compositionService,
        GenreService genreService,
        MelodyGradingService melodyGrading,
        HarmonicChordStripService chordStrip,
        GeneratorPanel toolbar)
    {
        _editor = editor;
        _melodyGeneration = melodyGeneration;
        _backgroundGeneration = backgroundGeneration;
        _patternGeneration = patternGeneration;
        _patternStore = patternStore;
        _projectService = projectService;
        _compositionService = compositionService;
        _genreService = genreService;
        _melodyGrading = melodyGrading;
        _chordStrip = chordStrip;
        _toolbar = toolbar;
    }

    public Control BuildBoilerplate() => BuildBoilerplatePane();
    public Control BuildResume() => BuildResumePane();
    public Control BuildImprove() =>
        new ImproveComposePane(_editor, _chordStrip, _melodyGrading, _toolbar).Build();

    // ──────────────────────── Boilerplate ────────────────────────

    private Control BuildBoilerplatePane()
    {
        var vm = _toolbar.VM;

        var container = new StackPanel();

        // Intent row first (what to make), then the method pills (how to make it).
        var intentToggle = new KiwiToggleGroup();
        intentToggle.SetItems("Melody", "Chord progression");
        ComposePaneBuilders.SetPillTooltips(intentToggle,
            "Single line — pick a flavor, generate from the chord progression, describe in words, or lay down a background pad.",
            "Lay down chord-based accompaniment using a progression and a rhythm style.");
        intentToggle.SelectedIndex = 0;

        var methodToggle = new KiwiToggleGroup();
        methodToggle.SetItems("Pick a style", "From chords", "Describe", "Background");
        ComposePaneBuilders.SetPillTooltips(methodToggle,
            "Fast and offline. Pick a melodic flavor or a bass-line shape — locked notes are preserved.",
            "Build a melody over the section's chord progression.",
            "Type what you want and let the model generate a matching line.",
            "Generate a sustained pad over the section's chord progression.");
        // The pill starts from the VM's saved MelodySource. IndexToMelodySource and
        // MelodySourceToIndex must keep the same order as the SetItems labels above.
        methodToggle.SelectedIndex = MelodySourceToIndex(vm.MelodySource);

        container.Children.Add(ComposePaneBuilders.BuildHeader(intentToggle, methodToggle));

        // All five panels are built once and swapped in and out of contentHost, so their control
        // state survives switching between them.
        var pickStylePanel = BuildPickStylePanel();
        var fromChordsPanel = BuildFromChordsPanel();
        var describePanel = BuildDescribePanel();
        var backgroundPanel = BuildBackgroundPanel();
        var chordProgressionPanel = BuildBoilerplateChordProgressionPanel();

        var contentHost = new ContentControl { Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        container.Children.Add(contentHost);

        // Intent and method share one content host: "Chord progression" swaps in its own
        // panel, every other intent shows the chosen method's panel.
        void refreshContent()
        {
            // Index 1 is "Chord progression". The method pills are hidden then, because that
            // intent has its own panel and ignores the method.
            var chordProgression = intentToggle.SelectedIndex == 1;
            methodToggle.IsVisible = !chordProgression;
            if (chordProgression)
            {
                contentHost.Content = chordProgressionPanel;
                return;
            }

            var source = IndexToMelodySource(methodToggle.SelectedIndex);
            // The chosen method is written back to the VM on every refresh, including the first,
            // so the VM and the pills always agree.
            vm.MelodySource = source;
            contentHost.Content = source switch
            {
                MelodySource.PickStyle => pickStylePanel,
                MelodySource.FromChords => fromChordsPanel,
                MelodySource.DescribeInWords => describePanel,
                MelodySource.Background => backgroundPanel,
                _ => null
            };
        }
        intentToggle.SelectionChanged = _ => refreshContent();
        methodToggle.SelectionChanged = _ => refreshContent();
        // This is called once up front so the host shows the right panel before any selection
        // change fires.
        refreshContent();

        container.Children.Add(ComposePaneBuilders.BuildAdvancedSection(vm));
        return container;
    }

    /// <summary>Index → MelodySource for the piano method pills (order is "Pick a style", "From chords", "Describe", "Background").</summary>
    private static MelodySource IndexToMelodySource(int i) => i switch
    {
        0 => MelodySource.PickStyle,
        1 => MelodySource.FromChords,
        2 => MelodySource.DescribeInWords,
        3 => MelodySource.Background,
        _ => MelodySource.PickStyle
    };

    /// <summary>MelodySource → pill index for the piano method pills.</summary>
    private static int MelodySourceToIndex(MelodySource s) => s switch
    {
        MelodySource.PickStyle => 0,
        MelodySource.FromChords => 1,
        MelodySource.DescribeInWords => 2,
        MelodySource.Background => 3,
        _ => 0
    };

    /// <summary>"Melody flavors" swatch grid over a "Bass lines" grid.</summary>
    private StackPanel BuildPickStylePanel()
    {
        var panel = new StackPanel();

        panel.Children.Add(ComposePaneBuilders.SectionHeader("Melody flavors"));
        var flavorCards = Enum.GetValues<MelodyApproach>()
            .Select(a =>
            {
                // The approach is copied into a local so each card's click handler applies its own
                // flavor.
                var approach = a;
                // The lookup throws if ApproachInfos lacks an entry for any MelodyApproach value,
                // so new enum members need display copy there.
                var info = ComposePaneBuilders.ApproachInfos[approach];
                return (Control)ComposePaneBuilders.BuildStyleCard(info.Title, info.Subtitle,
                    () => ApplyMelodyApproach(approach));
            })
            .ToList();
        panel.Children.Add(ComposePaneBuilders.BuildCardGrid(flavorCards, 2));

        panel.Children.Add(ComposePaneBuilders.SectionHeader("Bass lines"));
        var bassCards = BassLineCards
            .Select(c => (Control)ComposePaneBuilders.BuildStyleCard(c.Title, c.Subtitle,
                () => ApplyBassShape(c.Type)))
            .ToList();
        panel.Children.Add(ComposePaneBuilders.BuildCardGrid(bassCards, 2));

        return panel;
    }

    /// <summary>The bass-line shapes offered under "Pick a style".</summary>
    private static readonly BassLineCard[] BassLineCards =
    [
        new(BassPatternType.RootNotes, "Root Notes", "One root per chord, simplest line"),
        new(BassPatternType.RootFifth, "Root-Fifth", "Root on beat 1, fifth on beat 3"),
        new(BassPatternType.Octave, "Octave", "Low root on beat 1, octave-up on beat 3"),
        new(BassPatternType.Walking, "Walking", "Stepwise motion connecting chord tones"),
        new(BassPatternType.Arpeggio, "Arpeggio", "Chord tones ascending across the bar")
    ];

    private void ApplyMelodyApproach(MelodyApproach approach)
    {
        try
        {
            _toolbar.ClearError();
            _toolbar.VM.Approach = approach;
            var pattern = _editor.Pattern;
            if (pattern is null)
            {
                _toolbar.ShowError("No pattern loaded.");
                return;
            }
            // The melody flavor always covers the whole pattern, from tick 0 to LengthTicks. The
            // approach is stored on the VM before the pattern check, so it sticks even when no
            // pattern is loaded.
            _melodyGeneration.GenerateFromChords(_editor, approach, 0L, pattern.LengthTicks);
        }
        catch (Exception ex) { _toolbar.ShowError("Apply failed: " + ex.Message); }
    }

    private void ApplyBassShape(BassPatternType type)
    {
        try
        {
            _toolbar.ClearError();
            var pattern = _editor.Pattern;
            if (pattern is null)
            {
                _toolbar.ShowError("No pattern loaded.");
                return;
            }
            // The pattern starts at the section's start, so the line follows the section's
            // chords in section ticks, not the song's.
            var chords = _chordStrip.SectionProgression;
            // A null or empty progression is reported instead of being passed to the generator,
            // because bass lines are derived chord by chord.
            if (chords is null || chords.Count == 0)
            {
                _toolbar.ShowError("Add chords to the chord strip first — bass lines are built from the chord progression.");
                return;
            }
            // A null random leaves the choice of randomness to BassPatternGenerator. The line
            // replaces everything from tick 0 across the full pattern length.
            var notes = BassPatternGenerator.Generate(
                chords, type, pattern.LengthTicks, _compositionService.Key, random: null);
            _editor.ReplaceNotesFrom(0L, notes);
        }
        catch (Exception ex) { _toolbar.ShowError("Apply failed: " + ex.Message); }
    }

    private StackPanel BuildFromChordsPanel()
    {
        var vm = _toolbar.VM;
        var panel = new StackPanel { Margin = new Avalonia.Thickness(12, 4), Spacing = 4 };
        panel.Children.Add(ComposePaneBuilders.BuildVarietySlider(vm));
        panel.Children.Add(ComposePaneBuilders.BuildApplyButton("Lay it down", ApplyFromChordsAsync));
        return panel;
    }

    /// <summary>"From chords" Generate — the chord-strip builder.</summary>
    private async void ApplyFromChordsAsync()
    {
        try
        {
            _toolbar.ClearError();
            await _patternGeneration.RunFromChordsAsync(_toolbar, _editor, _editor.CurrentOctave);
        }
        catch (Exception ex) { _toolbar.ShowError("Apply failed: " + ex.Message); }
    }

    private StackPanel BuildDescribePanel()
    {
        var vm = _toolbar.VM;
        var panel = new StackPanel { Margin = new Avalonia.Thickness(12, 4), Spacing = 4 };
        panel.Children.Add(ComposePaneBuilders.BuildPromptBox(vm, ApplyDescribeAsync));
        panel.Children.Add(ComposePaneBuilders.BuildVarietySlider(vm));
        panel.Children.Add(ComposePaneBuilders.BuildApplyButton("Lay it down", ApplyDescribeAsync));
        return panel;
    }

    /// <summary>"Describe" Generate — the natural-language melody builder.</summary>
    private async void ApplyDescribeAsync()
    {
        try
        {
            _toolbar.ClearError();
            // A blank prompt is rejected here, before calling the generator.
            if (string.IsNullOrWhiteSpace(_toolbar.VM.Prompt))
            {
                _toolbar.ShowError("Type a description first.");
                return;
            }
            // With isResume false, the description-based builder replaces the notes its result
            // covers rather than appending after the last note.
            await _patternGeneration.RunFromDescriptionAsync(_toolbar, _editor, isResume: false);
        }
        catch (Exception ex) { _toolbar.ShowError("Apply failed: " + ex.Message); }
    }

    /// <summary>
    /// "Background" method panel — raise a pad under the existing melody. Two track
    /// choosers: "Direction" names the melody line the pad stays clear of, and
    /// "Movement" names the groove whose density the pad tracks. Each chooser defaults
    /// to the track layer suggester's pick for the collected candidates.
    /// </summary>
    private StackPanel BuildBackgroundPanel()
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(12, 4), Spacing = 4 };

        // Candidates and the suggestion are captured once, when the panel is built. Tracks added
        // afterwards won't appear until the pane is rebuilt.
        var candidates = _backgroundGeneration.CollectCandidates();
        var suggestion = TrackLayerSuggester.Suggest(candidates);

        panel.Children.Add(BackgroundComboLabel(
            "Direction — the melody to stay clear of"));
        var directionCombo = BuildTrackCombo(candidates, suggestion.DirectionTrackId);
        // The field is seeded from the pre-selection so that ApplyBackground sees the suggested
        // track even if the user never touches the chooser. Later changes keep it in sync.
        _directionTrackId = SelectedTrackId(directionCombo);
        directionCombo.SelectionChanged += (_, _) =>
            _directionTrackId = SelectedTrackId(directionCombo);
        panel.Children.Add(directionCombo);

        panel.Children.Add(BackgroundComboLabel(
            "Movement — the groove that sets the density"));
        var movementCombo = BuildTrackCombo(candidates, suggestion.MovementTrackId);
        _movementTrackId = SelectedTrackId(movementCombo);
        movementCombo.SelectionChanged += (_, _) =>
            _movementTrackId = SelectedTrackId(movementCombo);
        panel.Children.Add(movementCombo);

        panel.Children.Add(ComposePaneBuilders.BuildApplyButton("Lay it down", ApplyBackground));
        return panel;
    }

    /// <summary>Small secondary-colored caption above a track chooser.</summary>
    private static TextBlock BackgroundComboLabel(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
        Margin = new Avalonia.Thickness(0, 4, 0, 2)
    };

    /// <summary>
    /// Build a track chooser: a leading "(None)" entry (Tag null) followed by one entry
    /// per candidate (Tag = track Id). Pre-selects the track whose Id matches
    /// suggestedTrackId, falling back to "(None)" when the suggested track isn't a
    /// candidate (or there's no suggestion).
    /// </summary>
    private static KiwiComboBox BuildTrackCombo(
        IReadOnlyList<TrackLayerCandidate> candidates, string? suggestedTrackId)
    {
        var combo = new KiwiComboBox();
        // A null Tag marks "(None)", and SelectedTrackId turns it into a null track id for the
        // generator.
        combo.Items.Add(new ComboBoxItem { Content = "(None)", Tag = null });
        foreach (var candidate in candidates)
            combo.Items.Add(new ComboBoxItem
            {
                Content = $"{candidate.Name} — {candidate.Type}",
                Tag = candidate.TrackId
            });

        // Index 0 is "(None)", so the search starts at 1. If the suggestion isn't found, the
        // selection stays on "(None)", and the stored track id is null.
        var selection = 0;
        if (suggestedTrackId is not null)
        {
            for (var i = 1; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item
                    && item.Tag is string id && id == suggestedTrackId)
                {
                    selection = i;
                    break;
                }
            }
        }
        combo.SelectedIndex = selection;
        return combo;
    }

    /// <summary>The TrackId on a chooser's selected entry — null for "(None)" or no selection.</summary>
    private static string? SelectedTrackId(KiwiComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Tag as string;

    private void ApplyBackground()
    {
        try
        {
            _toolbar.ClearError();
            if (_editor.Pattern is null)
            {
                _toolbar.ShowError("No pattern loaded.");
                return;
            }
            // A background is harmonic — it needs the section's chord progression.
            if (_compositionService.ChordProgression.Count == 0)
            {
                _toolbar.ShowError("Add chords to the chord strip first — the background pad is built from the chord progression.");
                return;
            }
            _backgroundGeneration.GenerateBackground(_editor, _directionTrackId, _movementTrackId);
        }
        catch (Exception ex) { _toolbar.ShowError("Apply failed: " + ex.Message); }
    }

    /// <summary>Chord-progression picker for Boilerplate: a rhythm-style chooser over progression cards, grouped into those recommended for the project's genre and the rest. Picking a card lays the progression down from tick 0.</summary>
    private StackPanel BuildBoilerplateChordProgressionPanel()
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(12, 4), Spacing = 4 };

        panel.Children.Add(ComposePaneBuilders.BuildChordRhythmCombo(_toolbar.VM, includeOrgan: true));

        // A project with no genre passes null. The ChordProgressionResolver then decides the
        // grouping, and the "Recommended" header is shown only when it returns matches.
        var genreForRecommendations = _projectService.Project.Genre?.Name;
        var (recommended, others) = ChordProgressionResolver.GroupByGenre(
            _patternStore.LoadChordProgressions(), genreForRecommendations);

        if (recommended.Count > 0)
        {
            panel.Children.Add(ComposePaneBuilders.SectionHeader("Recommended for " + genreForRecommendations));
            panel.Children.Add(ComposePaneBuilders.BuildCardGrid(
                recommended.Select(BuildBoilerplateProgressionCard).Cast<Control>().ToList(), 2));
        }

        if (others.Count > 0)
        {
            // Show a divider even when there's nothing above it so the layout stays
            // consistent across genres that have zero recommendations.
            panel.Children.Add(ComposePaneBuilders.SectionHeader(
                recommended.Count > 0 ? "Other" : "All progressions"));
            panel.Children.Add(ComposePaneBuilders.BuildCardGrid(
                others.Select(BuildBoilerplateProgressionCard).Cast<Control>().ToList(), 2));
        }

        return panel;
    }

    private Border BuildBoilerplateProgressionCard(ChordProgressionDefinition progression)
    {
        var captured = progression;
        return ComposePaneBuilders.BuildStyleCard(
            captured.Name,
            captured.Description ?? string.Empty,
            () => ApplyBoilerplateChordProgression(captured));
    }

    private void ApplyBoilerplateChordProgression(ChordProgressionDefinition progression)
    {
        try
        {
            _toolbar.ClearError();
            var pattern = _editor.Pattern;
            if (pattern is null)
            {
                _toolbar.ShowError("No pattern loaded.");
                return;
            }
            // ChordProgressionApplier.Build needs a key, so a null CurrentKey stops the apply
            // before anything is built. The organ path is blocked too, even though it doesn't use
            // the key.
            if (_editor.CurrentKey is null)
            {
                _toolbar.ShowError("No musical key.");
                return;
            }

            var vm = _toolbar.VM;
            // Organ comping skips ChordProgressionApplier entirely. The editor lays it down from
            // the first organ preset the store returns, and if none is installed an error is
            // shown.
            if (vm.ChordRhythmStyle == ChordRhythmStyle.OrganComping)
            {
                var organPreset = _patternStore.LoadOrganCompingPresets().FirstOrDefault();
                if (organPreset is null)
                {
                    _toolbar.ShowError("No organ comping presets installed.");
                    return;
                }
                _editor.ApplyOrganComping(progression, organPreset, 0L);
                return;
            }

            var notes = ChordProgressionApplier.Build(
                progression, _editor.CurrentKey, vm.ChordRhythmStyle,
                startTick: 0L, endTickExclusive: pattern.LengthTicks,
                defaultOctave: _editor.CurrentOctave, pattern: null,
                genre: _genreService.ActiveGenre);
            // An empty build leaves the pattern untouched rather than clearing it with an empty
            // replacement.
            if (notes.Count == 0) return;

            _editor.ReplaceNotesFrom(0L, notes);
        }
        catch (Exception ex) { _toolbar.ShowError("Apply failed: " + ex.Message); }
    }

    // ──────────────────────── Resume ────────────────────────

    private Control BuildResumePane()
    {
        var container = new StackPanel { Margin = new Avalonia.Thickness(12, 0) };

        // Content toggle: Melody (Continue this piece) vs Chord progression (Lay it down over what's there).
        var melodyTab = new RadioButton { Content = "Melody", IsChecked = true, FontSize = 13, GroupName = "PianoResumeContent", Margin = new Avalonia.Thickness(0, 0, 8, 0), Focusable = false };
        var chordTab = new RadioButton { Content = "Chord progression", FontSize = 13, GroupName = "PianoResumeContent", Margin = new Avalonia.Thickness(0, 0, 8, 0), Focusable = false };
        var tabRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
        tabRow.Children.Add(melodyTab);
        tabRow.Children.Add(chordTab);
        container.Children.Add(tabRow);

        var melodyPanel = BuildResumeContinuationContent();
        var chordPanel = BuildResumeChordProgressionContent();
        // The chord panel starts hidden to match the Melody radio being checked first.
        chordPanel.IsVisible = false;
        // Only the melody radio is watched. Since both radios share one group, checking the chord
        // radio unchecks this one, and that flips both panels.
        melodyTab.IsCheckedChanged += (_, _) =>
        {
            melodyPanel.IsVisible = melodyTab.IsChecked == true;
            chordPanel.IsVisible = melodyPanel.IsVisible is false;
        };
        container.Children.Add(melodyPanel);
        container.Children.Add(chordPanel);
        return container;
    }

    /// <summary>"Continue this piece" — melody continuation from PatternGeneratorService.</summary>
    private StackPanel BuildResumeContinuationContent()
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        var vm = _toolbar.VM;
        panel.Children.Add(ComposePaneBuilders.InfoLabel(
            "Continue from where the notes end — keeps the same phrases and motifs."));
        panel.Children.Add(ComposePaneBuilders.BuildVarietySlider(vm));
        panel.Children.Add(ComposePaneBuilders.BuildContinuationLengthSlider(vm));
        panel.Children.Add(ComposePaneBuilders.BuildApplyButton("Resume", ApplyContinuationAsync));
        return panel;
    }

    /// <summary>Resume Generate — melody continuation from the notes' end.</summary>
    private async void ApplyContinuationAsync()
    {
        try
        {
            _toolbar.ClearError();
            await _patternGeneration.RunContinuationAsync(_toolbar, _editor);
        }
        catch (Exception ex) { _toolbar.ShowError("Apply failed: " + ex.Message); }
    }

    /// <summary>Chord-progression picker for the Resume sub-pane — same catalog as Boilerplate, but the picked progression lands at the editor's insert cursor rather than at tick 0. A rhythm-style chooser sits above a selectable list of progressions and a "Resume" button.</summary>
    private StackPanel BuildResumeChordProgressionContent()
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(0, 4, 0, 0) };

        var rhythmLabel = new TextBlock { Text = "Rhythm style:", FontSize = 11, Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary), Margin = new Avalonia.Thickness(0, 4, 0, 2) };
        panel.Children.Add(rhythmLabel);
        panel.Children.Add(ComposePaneBuilders.BuildChordRhythmCombo(_toolbar.VM, includeOrgan: true));
        var progLabel = new TextBlock { Text = "Pick a progression:", FontSize = 11, Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary), Margin = new Avalonia.Thickness(0, 8, 0, 2) };
        panel.Children.Add(progLabel);

        var progListHost = new StackPanel { Spacing = 2 };
        panel.Children.Add(progListHost);

        var resumeGenre = _projectService.Project.Genre?.Name;
        var (recommended, others) = ChordProgressionResolver.GroupByGenre(
            _patternStore.LoadChordProgressions(), resumeGenre);

        if (recommended.Count > 0)
        {
            progListHost.Children.Add(ComposePaneBuilders.SectionHeader("Recommended for " + resumeGenre));
            foreach (var progression in recommended) progListHost.Children.Add(BuildResumeProgressionRow(progression));
        }
        if (others.Count > 0)
        {
            progListHost.Children.Add(ComposePaneBuilders.SectionHeader(recommended.Count > 0 ? "Other" : "All progressions"));
            foreach (var progression in others) progListHost.Children.Add(BuildResumeProgressionRow(progression));
        }

        panel.Children.Add(ComposePaneBuilders.BuildApplyButton("Resume", ApplyResumeChordProgression));
        return panel;
    }

    private Control BuildResumeProgressionRow(ChordProgressionDefinition progression)
    {
        var name = new TextBlock
        {
            Text = progression.Name,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary)
        };
        var desc = new TextBlock
        {
            Text = progression.Description ?? string.Empty,
            FontSize = 11,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        var column = new StackPanel { Spacing = 1 };
        column.Children.Add(name);
        column.Children.Add(desc);

        var border = new Border
        {
            Child = column,
            Padding = new Avalonia.Thickness(8, 4),
            CornerRadius = new Avalonia.CornerRadius(8),
            Background = Brushes.Transparent,
            Tag = progression
        };
        border.PointerEntered += (_, _) =>
        {
            // Hover only repaints rows that are not selected, so the accent background on the
            // selected row survives the pointer passing over it.
            if (_resumeSelectedProgression != progression)
                border.Background = KiwiStyle.MakeBrush(KiwiPalette.Active.SurfaceRaised);
        };
        border.PointerExited += (_, _) =>
        {
            if (_resumeSelectedProgression != progression)
                border.Background = Brushes.Transparent;
        };
        border.PointerPressed += (_, _) =>
        {
            // Pressing the selected row again clears the selection, so the Resume button reports
            // "Pick a progression first." until another row is picked.
            if (_resumeSelectedProgression == progression)
            {
                // _resumeSelectedProgressionBorder is left pointing at this row. That is harmless,
                // since a later pick only resets its background to transparent.
                _resumeSelectedProgression = null;
                border.Background = Brushes.Transparent;
                return;
            }
            // Only one row may carry the accent background. The previous row is cleared before
            // this one is marked, and _resumeSelectedProgressionBorder always points at the row
            // that is painted.
            if (_resumeSelectedProgressionBorder is not null)
                _resumeSelectedProgressionBorder.Background = Brushes.Transparent;
            _resumeSelectedProgression = progression;
            _resumeSelectedProgressionBorder = border;
            border.Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, 60);
        };
        return border;
    }

    /// <summary>Apply from cursor — lays the picked progression down at the editor's insert cursor instead of tick 0, leaving the notes before the cursor intact.</summary>
    private void ApplyResumeChordProgression()
    {
        try
        {
            _toolbar.ClearError();
            if (_resumeSelectedProgression is null)
            {
                _toolbar.ShowError("Pick a progression first.");
                return;
            }
            var pattern = _editor.Pattern;
            if (pattern is null)
            {
                _toolbar.ShowError("No pattern loaded.");
                return;
            }
            if (_editor.CurrentKey is null)
            {
                _toolbar.ShowError("No musical key.");
                return;
            }

            var vm = _toolbar.VM;
            var startTick = _editor.InsertCursorTick;
            // A cursor at or past the pattern end leaves no room to lay anything down, so this
            // returns quietly without showing an error.
            if (startTick >= pattern.LengthTicks) return; // cursor past pattern end — nothing to do

            if (vm.ChordRhythmStyle == ChordRhythmStyle.OrganComping)
            {
                var organPreset = _patternStore.LoadOrganCompingPresets().FirstOrDefault();
                if (organPreset is null)
                {
                    _toolbar.ShowError("No organ comping presets installed.");
                    return;
                }
                _editor.ApplyOrganComping(_resumeSelectedProgression, organPreset, startTick);
                return;
            }
            // Unlike Boilerplate, which passes null, this passes the pattern, so
            // the chords are built against the notes already there.
            var notes = ChordProgressionApplier.Build(
                _resumeSelectedProgression, _editor.CurrentKey, vm.ChordRhythmStyle,
                startTick: startTick, endTickExclusive: pattern.LengthTicks,
                defaultOctave: _editor.CurrentOctave, pattern: pattern,
                genre: _genreService.ActiveGenre);
            // An empty build returns without touching the notes after the cursor.
            if (notes.Count == 0) return;

            // Build returns absolute ticks (startTick + relative). ReplaceNotesFrom
            // takes RELATIVE ticks, so we have to subtract startTick back out.
            var relNotes = notes.Select(n =>
            {
                // NoteEvent is a record with init-only ticks, so the shifted note is a copy and the
                // notes Build returned stay as they are.
                return n with { StartTick = n.StartTick - startTick };
            });
            // The projection is lazy, so the subtraction runs only when ReplaceNotesFrom
            // enumerates relNotes. If relNotes is enumerated more than once, the projection runs
            // again each time.
            _editor.ReplaceNotesFrom(startTick, relNotes);
        }
        catch (Exception ex) { _toolbar.ShowError("Apply failed: " + ex.Message); }
    }
}
