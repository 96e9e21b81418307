using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Generative;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Shared.ComposeTools;

/// <summary>
/// The building blocks every family's compose panes share: headers and labels, style cards in a
/// grid, the prompt box, sliders and combos bound to the <see cref="GeneratorPanelViewModel"/>, and
/// the Advanced fold.
/// </summary>
internal static class ComposePaneBuilders
{
    /// <summary>Card copy for every melody flavour, in enum order.</summary>
    public static IReadOnlyDictionary<MelodyApproach, (string Title, string Subtitle)> ApproachInfos { get; } =
        new Dictionary<MelodyApproach, (string Title, string Subtitle)>
        {
            [MelodyApproach.ChordTone] = ("Chord Tones", "Lands on the notes of each chord"),
            [MelodyApproach.Stepwise] = ("Stepwise", "Smooth lines moving to neighbouring notes"),
            [MelodyApproach.Arpeggiated] = ("Arpeggiated", "Leaps through the chord, broken-chord style"),
            [MelodyApproach.Pentatonic] = ("Pentatonic", "Five-note scale, hard to get wrong"),
            [MelodyApproach.PhraseRest] = ("Phrases", "Short phrases with room to breathe"),
            [MelodyApproach.Composed] = ("Composed", "Motifs developed across the section"),
            [MelodyApproach.MarkovChain] = ("Flowing", "Mostly steps, learned from idiomatic lines"),
        };

    /// <summary>Tooltips for a pill group's buttons, in button order; extra texts are ignored.</summary>
    public static void SetPillTooltips(KiwiToggleGroup group, params string[] tooltips)
    {
        // The loop stops at the shorter of the two counts, so fewer texts than buttons leaves the
        // later buttons without a tooltip.
        for (int i = 0; i < group.Children.Count && i < tooltips.Length; i++)
            ToolTip.SetTip(group.Children[i], tooltips[i]);
    }

    /// <summary>The pane's pill rows: what to make (optional) over how to make it.</summary>
    public static Control BuildHeader(Control? intent, Control method)
    {
        var header = new StackPanel { Spacing = 6, Margin = new Thickness(12, 4) };
        // With no intent row, the method row sits at the top on its own.
        if (intent is not null) header.Children.Add(intent);
        header.Children.Add(method);
        return header;
    }

    /// <summary>Folded settings: how many versions a prompt asks for, and genre and mood words sent instead of the project's.</summary>
    public static Control BuildAdvancedSection(GeneratorPanelViewModel vm)
    {
        var variations = new KiwiToggleGroup();
        variations.SetItems("1", "2", "3", "4");
        // Versions 1 to 4 map to pill indexes 0 to 3: three versions selects the "3" pill at index
        // 2.
        variations.SelectedIndex = vm.Variations - 1;
        // The index converts back to a count, so index 0 stores one version.
        variations.SelectionChanged = i => vm.Variations = i + 1;

        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(InfoLabel("Versions per prompt"));
        body.Children.Add(variations);
        body.Children.Add(InfoLabel("Genre and mood (blank follows the project)"));
        // A blank box stores null, which means follow the project.
        body.Children.Add(OverrideBox("Genre", vm.GenreOverride, text => vm.GenreOverride = text));
        body.Children.Add(OverrideBox("Mood", vm.MoodOverride, text => vm.MoodOverride = text));

        // Starts folded, so these settings stay out of sight until asked for.
        return new CollapsibleSection("Advanced", body, defaultExpanded: false) { Margin = new Thickness(12, 8, 12, 0) };
    }

    /// <summary>A tappable card: bold title over a one-line description.</summary>
    public static Border BuildStyleCard(string title, string subtitle, Action onClick)
    {
        var card = new Border
        {
            Padding = new Thickness(8, 6),
            Margin = new Thickness(2),
            CornerRadius = new CornerRadius(KiwiStyle.ButtonRadius),
            BorderThickness = new Thickness(1),
            BorderBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Border),
            Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Surface),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new StackPanel
            {
                Spacing = 1,
                Children =
                {
                    new TextBlock
                    {
                        Text = title,
                        FontSize = KiwiStyle.FontSmall,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
                    },
                    new TextBlock
                    {
                        Text = subtitle,
                        FontSize = KiwiStyle.FontTiny,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
                    },
                },
            },
        };
        // Hover swaps the background, and leaving always restores Surface rather than whatever was
        // there before.
        card.PointerEntered += (_, _) => card.Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Hover);
        card.PointerExited += (_, _) => card.Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Surface);
        card.PointerPressed += (_, e) =>
        {
            // Only the left button acts; right and middle presses stay unhandled and reach the
            // parent.
            if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed) return;
            // Handled stops the press from also reaching the card's parents.
            e.Handled = true;
            onClick();
        };
        return card;
    }

    /// <summary>
    /// UniformGrid gives equal cells and derives the rows: seven cards in two columns make four
    /// rows, with the last cell empty.
    /// </summary>
    public static Control BuildCardGrid(IReadOnlyList<Control> cards, int columns)
    {
        var grid = new UniformGrid { Columns = columns, Margin = new Thickness(10, 2) };
        foreach (var card in cards) grid.Children.Add(card);
        return grid;
    }

    public static Control SectionHeader(string text)
    {
        var header = KiwiStyle.SectionHeader(text);
        // Replaces the margin that KiwiStyle sets, to line up with the pane's 12-pixel sides.
        header.Margin = new Thickness(12, 8, 12, 2);
        return header;
    }

    public static TextBlock InfoLabel(string text) => new()
    {
        Text = text,
        FontSize = KiwiStyle.FontTiny,
        TextWrapping = TextWrapping.Wrap,
        Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
        Margin = new Thickness(0, 2),
    };

    /// <summary>How far generation may stray, 0 (safe) to 1 (wild).</summary>
    public static Control BuildVarietySlider(GeneratorPanelViewModel vm) =>
        LabelledSlider("Variety", 0, 1, vm.Variety, v => vm.Variety = v, "Safe", "Wild");

    /// <summary>How many beats a continuation adds, 1 to 32.</summary>
    public static Control BuildContinuationLengthSlider(GeneratorPanelViewModel vm) =>
        LabelledSlider("Length", 1, 32, vm.ContinuationLengthBeats,
            v => vm.ContinuationLengthBeats = Math.Round(v), "1 beat", "8 bars");

    /// <summary>The description box: edits go to the prompt; Enter submits, Shift+Enter breaks the line.</summary>
    public static Control BuildPromptBox(GeneratorPanelViewModel vm, Action onSubmit)
    {
        var box = new TextBox
        {
            Text = vm.Prompt,
            PlaceholderText = "Describe the line — e.g. \"a hopeful hook that climbs\"",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 56,
            FontSize = KiwiStyle.FontSmall,
            CornerRadius = new CornerRadius(KiwiStyle.ButtonRadius),
        };
        // A null text is stored as an empty string, so this box never sets Prompt to null.
        box.TextChanged += (_, _) => vm.Prompt = box.Text ?? "";
        // Tunnel routing runs this handler before the TextBox sees the key. Marking a plain Enter
        // handled keeps it from inserting a newline. Shift+Enter falls through, and AcceptsReturn
        // turns it into a line break.
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
            e.Handled = true;
            onSubmit();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        return box;
    }

    public static Control BuildApplyButton(string text, Action onClick)
    {
        var button = new Button
        {
            Content = text,
            FontSize = KiwiStyle.FontSmall,
            Padding = new Thickness(14, 5),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            CornerRadius = new CornerRadius(KiwiStyle.ButtonRadius),
            Background = KiwiStyle.MakeBrush(KiwiPalette.AccentBright),
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.Bg),
            Focusable = false,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>How each chord is played; organ comping is offered only where the family can lay it down.</summary>
    public static Control BuildChordRhythmCombo(GeneratorPanelViewModel vm, bool includeOrgan)
    {
        var styles = new List<(string Label, ChordRhythmStyle Style)>
        {
            ("Block chords", ChordRhythmStyle.Block),
            ("Strummed", ChordRhythmStyle.Strum),
            ("Arpeggio", ChordRhythmStyle.Arpeggio),
            ("Genre groove", ChordRhythmStyle.GenreGroove),
        };
        if (includeOrgan) styles.Add(("Organ comping", ChordRhythmStyle.OrganComping));

        var combo = new KiwiComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var (label, style) in styles)
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = style });
        // A style this combo does not offer falls back to block chords.
        int current = styles.FindIndex(s => s.Style == vm.ChordRhythmStyle);
        // This writes to the view model while the combo is built: building without organ turns a
        // stored organ style into block chords.
        if (current < 0) vm.ChordRhythmStyle = ChordRhythmStyle.Block;
        // FindIndex returns -1 for an unoffered style, which maps to block chords at index 0.
        combo.SelectedIndex = Math.Max(0, current);
        combo.SelectionChanged += (_, _) =>
        {
            // The pattern also skips a null selection, such as while items are cleared.
            if (combo.SelectedItem is ComboBoxItem { Tag: ChordRhythmStyle style })
                vm.ChordRhythmStyle = style;
        };
        return combo;
    }

    private static Control LabelledSlider(string title, double min, double max, double value,
        Action<double> changed, string left, string right)
    {
        var slider = new KiwiSlider(min, max) { Value = value, LeftLabel = left, RightLabel = right };
        // ValueChanged is assigned after the initial Value is set, so setting that value cannot
        // call back into the view model.
        slider.ValueChanged = changed;
        return new StackPanel { Spacing = 2, Children = { InfoLabel(title), slider } };
    }

    private static TextBox OverrideBox(string placeholder, string? value, Action<string?> changed)
    {
        var box = new TextBox { Text = value, PlaceholderText = placeholder, FontSize = KiwiStyle.FontSmall };
        // A blank or whitespace-only entry becomes null. Any other text is trimmed: "  jazz "
        // becomes "jazz".
        box.TextChanged += (_, _) => changed(string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim());
        return box;
    }
}
