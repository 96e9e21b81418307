using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Tortarix.Core;
using Tortarix.Generative.Composed;
using Tortarix.Generative.Groove;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Harmony.Arrangement;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Song.Arrangement;

namespace Tortarix.UI.Song.Generate;

/// <summary>
/// The Generate tab: the song's arrangement plan across the sections, then one row per layer
/// (melody on top, background at the bottom, as <see cref="ArrangeLayer"/> stacks them) with its
/// track, its options and a preview of its drafted notes; Generate, Audition and Apply act on the
/// current section.
/// </summary>
internal sealed class GeneratePage : UserControl
{
    private readonly Dictionary<ArrangeLayer, ComboBox> _trackCombos = [];
    private readonly Dictionary<ArrangeLayer, DraftPreview> _previews = [];
    private readonly TextBlock _title, _status;
    private readonly Button _audition;
    private readonly PlanStrip _plan;
    private readonly List<Action> _optionRefreshers = [];
    /// <summary>
    /// This flag is true while the track combos are being refilled. Selection events raised during
    /// that time are not treated as user choices.
    /// </summary>
    private bool _filling;

    public GeneratePage(GeneratePageViewModel vm)
    {
        VM = vm;
        _title = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush(KiwiPalette.Active.TextPrimary) };
        _status = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush(KiwiPalette.Active.TextSecondary) };
        var generate = new Button { Content = "Generate" };
        ToolTip.SetTip(generate, "Draft every layer that has a track for the current section");
        generate.Click += (_, _) => VM.Generate();
        _audition = new Button { Content = "▶ Audition" };
        ToolTip.SetTip(_audition, "Loop the section with the draft in place of its patterns");
        _audition.Click += (_, _) => VM.ToggleAudition();
        var apply = new Button { Content = "Apply" };
        ToolTip.SetTip(apply, "Write the draft into the section's patterns");
        apply.Click += (_, _) => VM.Apply(ActiveEditor);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        header.Children.Add(_title);
        header.Children.Add(generate);
        header.Children.Add(_audition);
        header.Children.Add(apply);
        header.Children.Add(_status);

        _plan = new PlanStrip(vm);
        var body = new StackPanel { Spacing = 10, Margin = new Thickness(12) };
        body.Children.Add(header);
        body.Children.Add(_plan);
        // Humanize applies to every layer, so it sits above the layer cards.
        body.Children.Add(OptionRow(Optional("Humanize", o => o.Humanize, (o, v) => o with { Humanize = v })));
        foreach (var layer in Enum.GetValues<ArrangeLayer>())
            body.Children.Add(LayerCard(layer));
        Content = new ScrollViewer { Content = body };

        vm.PropertyChanged += (_, e) => Refresh(e.PropertyName);
        // A null property name refreshes every part once, to fill the page at construction.
        Refresh(null);
    }

    public GeneratePageViewModel VM { get; }

    /// <summary>The editor open on the Editor tab, if it is a melodic one; Apply writes through it.</summary>
    public IMelodicEditor? ActiveEditor { get; set; }

    public void Connect(IMessageBus bus) => VM.Receive(bus);

    private void Refresh(string? property)
    {
        // Which tracks are listed, and which one is chosen, depend on both the section and the
        // selection.
        if (property is null or nameof(GeneratePageViewModel.Section) or nameof(GeneratePageViewModel.Selection))
            FillTrackCombos();
        if (property is null or nameof(GeneratePageViewModel.Section))
            _title.Text = VM.Section is { } section ? $"Generate · {section.Name}" : "Generate";
        if (property is null or nameof(GeneratePageViewModel.Status))
            _status.Text = VM.Status;
        if (property is null or nameof(GeneratePageViewModel.Auditioning))
            _audition.Content = VM.Auditioning ? "■ Stop" : "▶ Audition";
        if (property is null or nameof(GeneratePageViewModel.Draft))
            foreach (var preview in _previews.Values) preview.InvalidateVisual();
        if (property is null or nameof(GeneratePageViewModel.Options))
            foreach (var refresh in _optionRefreshers) refresh();
        // The section is checked here too, because the strip outlines the current section.
        if (property is null or nameof(GeneratePageViewModel.Plan) or nameof(GeneratePageViewModel.Section))
        {
            _plan.InvalidateMeasure();
            _plan.InvalidateVisual();
        }
    }

    /// <summary>Each combo lists "—" (no track), the layer's tracks and "+ New track".</summary>
    private void FillTrackCombos()
    {
        // Clearing items, adding items and setting SelectedIndex all raise SelectionChanged, so
        // the flag is set around all of them.
        _filling = true;
        foreach (var (layer, combo) in _trackCombos)
        {
            var tracks = VM.TracksFor(layer);
            combo.Items.Clear();
            combo.Items.Add("—");
            foreach (var track in tracks) combo.Items.Add(track.Name);
            combo.Items.Add("+ New track");
            var id = VM.Selection.TrackFor(layer);
            // FindIndex returns -1 when the layer has no track, or when its id is not listed; +1
            // then selects "—". A match on the second track gives index 1, which selects item 2.
            combo.SelectedIndex = tracks.ToList().FindIndex(t => t.Id == id) + 1;
        }
        _filling = false;
    }

    private void OnTrackChosen(ArrangeLayer layer, ComboBox combo)
    {
        // The index is -1 while the items are cleared.
        if (_filling || combo.SelectedIndex < 0) return;
        var tracks = VM.TracksFor(layer);
        // Index 0 is "—" and index tracks.Count + 1 is "+ New track"; any other index n is track n
        // - 1. When SetTrack refuses, the combos are refilled so they show the selection as it
        // stands.
        if (combo.SelectedIndex == tracks.Count + 1) VM.CreateTrack(layer);
        else if (!VM.SetTrack(layer, combo.SelectedIndex == 0 ? null : tracks[combo.SelectedIndex - 1].Id))
            FillTrackCombos();
    }

    private Control LayerCard(ArrangeLayer layer)
    {
        var combo = new KiwiComboBox { MinWidth = 150 };
        // A choice refills the combos, whose items cannot change inside their own selection event:
        // it is acted on after it.
        combo.SelectionChanged += (_, _) => { if (!_filling) Dispatcher.UIThread.Post(() => OnTrackChosen(layer, combo)); };
        _trackCombos[layer] = combo;
        var regenerate = new Button { Content = "↻", FontSize = 13 };
        ToolTip.SetTip(regenerate, $"Draft the {layer} layer again");
        regenerate.Click += (_, _) => VM.Generate(layer);

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(new TextBlock { Text = layer.ToString(), Width = 104, FontSize = 14, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush(KiwiPalette.Active.TextPrimary) });
        head.Children.Add(combo);
        head.Children.Add(regenerate);

        var preview = new DraftPreview(VM, layer) { Height = 56 };
        _previews[layer] = preview;
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(head);
        stack.Children.Add(OptionRow(LayerOptions(layer)));
        stack.Children.Add(preview);
        return new Border
        {
            Child = stack,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            Background = Brush(KiwiPalette.Active.SurfaceRaised),
        };
    }

    /// <summary>
    /// The last arm serves every layer that is not named above.
    /// </summary>
    private Control[] LayerOptions(ArrangeLayer layer) => layer switch
    {
        ArrangeLayer.Melody =>
        [
            Level("Freedom", o => o.MelodyFreedom, (o, v) => o with { MelodyFreedom = v }),
            Choice<ContourShape?>("Contour", [("Profile", null), .. Enum.GetValues<ContourShape>().Select(c => (c.ToString(), (ContourShape?)c))],
                o => o.MelodyContour, (o, v) => o with { MelodyContour = v }),
            Optional("Range", o => o.MelodyPeak, (o, v) => o with { MelodyPeak = v }),
            Choice<int?>("Motif", [("Profile", null), ("4 notes", 4), ("8 notes", 8), ("16 notes", (int?)16)],
                o => o.MelodyMotifNotes, (o, v) => o with { MelodyMotifNotes = v }),
        ],
        ArrangeLayer.Bass =>
        [
            Choice("Voice", Enum.GetValues<MelodicGrooveVoice>().Select(v => (v.ToString(), v)).ToArray(),
                o => o.BassVoice, (o, v) => o with { BassVoice = v }),
            Level("Density", o => o.BassDensity, (o, v) => o with { BassDensity = v }),
            Choice<int?>("Onsets/bar", [("Density", null), .. Enumerable.Range(1, 8).Select(n => (n.ToString(), (int?)n))],
                o => o.BassOnsetsPerBar, (o, v) => o with { BassOnsetsPerBar = v }),
            Optional("Kick lock", o => o.BassKickLock, (o, v) => o with { BassKickLock = v }),
            Optional("Root lock", o => o.BassRootLock, (o, v) => o with { BassRootLock = v }),
        ],
        ArrangeLayer.Groove =>
        [
            Level("Density", o => o.GrooveDensity, (o, v) => o with { GrooveDensity = v }),
            Optional("Swing", o => o.GrooveSwing, (o, v) => o with { GrooveSwing = v }),
            Toggle("Fill", o => o.GrooveFill, (o, v) => o with { GrooveFill = v }),
        ],
        _ =>
        [
            Level("Richness", o => o.BackgroundRichness, (o, v) => o with { BackgroundRichness = v }),
            Optional("Extensions", o => o.BackgroundExtensions, (o, v) => o with { BackgroundExtensions = v }),
            Toggle("Pedal tones", o => o.BackgroundPedalTones, (o, v) => o with { BackgroundPedalTones = v }),
            Toggle("Drone", o => o.BackgroundModalDrone, (o, v) => o with { BackgroundModalDrone = v }),
        ],
    };

    // ---- option editors: each reads the current options and writes a changed copy ----

    private static Control OptionRow(params Control[] options)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var option in options)
        {
            // The right and bottom margins keep a gap between options when the panel wraps them.
            option.Margin = new Thickness(0, 0, 16, 4);
            wrap.Children.Add(option);
        }
        return wrap;
    }

    private Control Labeled(string label, Control editor)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush(KiwiPalette.Active.TextSecondary) });
        row.Children.Add(editor);
        return row;
    }

    private Control Level(string label, Func<ArrangeOptions, float> get, Func<ArrangeOptions, float, ArrangeOptions> set)
    {
        var slider = new KiwiSlider(0, 1) { Width = 120, Height = 24 };
        // Each change writes a changed copy of the whole options record back to the view model.
        slider.ValueChanged = v => VM.Options = set(VM.Options, (float)v);
        // The refreshers run whenever Options changes, and push the model's values back into the
        // editors.
        _optionRefreshers.Add(() => slider.Value = get(VM.Options));
        return Labeled(label, slider);
    }

    /// <summary>A level the genre profile decides unless it is switched on here.</summary>
    private Control Optional(string label, Func<ArrangeOptions, float?> get, Func<ArrangeOptions, float?, ArrangeOptions> set)
    {
        var own = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(own, "Off: the genre decides");
        var slider = new KiwiSlider(0, 1) { Width = 100, Height = 24 };
        own.IsCheckedChanged += (_, _) =>
        {
            // This handler also fires when a refresher sets IsChecked. When the box already agrees
            // with whether a value is set, nothing is written, so a refresh does not feed back
            // into Options.
            if (own.IsChecked == true == get(VM.Options).HasValue) return;
            // Switching on takes the slider's current value. Switching off writes null, which
            // hands the level back to the genre.
            VM.Options = set(VM.Options, own.IsChecked == true ? (float)slider.Value : null);
        };
        slider.ValueChanged = v => VM.Options = set(VM.Options, (float)v);
        _optionRefreshers.Add(() =>
        {
            var value = get(VM.Options);
            own.IsChecked = value.HasValue;
            slider.IsEnabled = value.HasValue;
            // An unset level shows the slider, disabled, at its middle.
            slider.Value = value ?? 0.5;
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        row.Children.Add(own);
        row.Children.Add(slider);
        return Labeled(label, row);
    }

    private Control Toggle(string label, Func<ArrangeOptions, bool> get, Func<ArrangeOptions, bool, ArrangeOptions> set)
    {
        var box = new CheckBox { Content = label, FontSize = 12 };
        box.IsCheckedChanged += (_, _) =>
        {
            // The option is written only when it differs from the box, so setting IsChecked from a
            // refresher does not write back.
            if (box.IsChecked == true != get(VM.Options)) VM.Options = set(VM.Options, box.IsChecked == true);
        };
        _optionRefreshers.Add(() => box.IsChecked = get(VM.Options));
        return box;
    }

    private Control Choice<T>(string label, (string Name, T Value)[] items, Func<ArrangeOptions, T> get, Func<ArrangeOptions, T, ArrangeOptions> set)
    {
        var combo = new KiwiComboBox { MinWidth = 90 };
        foreach (var (name, _) in items) combo.Items.Add(name);
        combo.SelectionChanged += (_, _) =>
        {
            // The index is -1 when no item is selected. The option is written only on a real
            // change, so a refresh does not write back.
            if (combo.SelectedIndex >= 0 && !Equals(items[combo.SelectedIndex].Value, get(VM.Options)))
                VM.Options = set(VM.Options, items[combo.SelectedIndex].Value);
        };
        // When the current value matches none of the items, FindIndex gives -1 and no item is
        // shown.
        _optionRefreshers.Add(() => combo.SelectedIndex = Array.FindIndex(items, i => Equals(i.Value, get(VM.Options))));
        return Labeled(label, combo);
    }

    private static IBrush Brush(string hex) => KiwiStyle.MakeBrush(hex);

    /// <summary>The drafted notes of one layer across the section.</summary>
    private sealed class DraftPreview(GeneratePageViewModel vm, ArrangeLayer layer) : Control
    {
        public override void Render(DrawingContext dc)
        {
            var rect = new Rect(Bounds.Size);
            dc.DrawRectangle(KiwiStyle.MakeBrush("#0B1408"), null, rect, 6, 6);
            // The draft has no entry for a layer until that layer has been generated.
            if (vm.Draft[layer] is { } staged)
                PatternPreviewRenderer.Draw(dc, staged.Data, rect.Deflate(4),
                    KiwiStyle.MakeBrush(KiwiPalette.Active.Accent), KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, 0xB3));
            else
            {
                // The message tells a layer with no track apart from one that has a track but no
                // draft yet.
                var text = KiwiStyle.FormatText(vm.Selection.TrackFor(layer) is null ? "No track" : "Not drafted yet", 11,
                    KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary), KiwiStyle.NormalTypeface);
                dc.DrawText(text, new Point(8, (rect.Height - text.Height) / 2));
            }
        }
    }

    /// <summary>
    /// The plan of every section as a column as wide as its bars: tension and density as bars,
    /// the role underneath, the current section outlined.
    /// </summary>
    private sealed class PlanStrip(GeneratePageViewModel vm) : Control
    {
        private const double BarWidth = 10, MinColWidth = 56, H = 64;

        protected override Size MeasureOverride(Size availableSize) =>
            new(vm.Plan.Sections.Sum(s => Math.Max(s.Bars * BarWidth, MinColWidth)), H);

        public override void Render(DrawingContext dc)
        {
            var sections = vm.Sections;
            var tension = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
            var density = KiwiStyle.MakeBrush(KiwiPalette.Active.Neutral);
            var text = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
            double x = 0;
            // The plan and the section list are walked by index. Names are used only while i is
            // inside the section list; beyond that, the plan's role labels the column.
            for (int i = 0; i < vm.Plan.Sections.Length; i++)
            {
                var plan = vm.Plan.Sections[i];
                // The chart is 46 px high, leaving 18 px for the label. A tension of 0.5 draws a
                // bar 23 px high, whose top is at y = 23.
                double w = Math.Max(plan.Bars * BarWidth, MinColWidth), chartH = H - 18;
                // Insetting by 1 px on each side leaves a 2 px gap between neighbouring columns.
                var cell = new Rect(x + 1, 0, w - 2, H);
                dc.DrawRectangle(KiwiStyle.MakeBrush(KiwiPalette.Active.SurfaceRaised), null, cell, 4, 4);
                dc.FillRectangle(tension, new Rect(x + 6, chartH * (1 - plan.Tension), 8, chartH * plan.Tension));
                dc.FillRectangle(density, new Rect(x + 16, chartH * (1 - plan.Density), 8, chartH * plan.Density));
                var label = KiwiStyle.FormatText(i < sections.Count ? sections[i].Name : plan.Role.ToString(), 10, text, KiwiStyle.NormalTypeface);
                dc.DrawText(label, new Point(x + 4, H - label.Height - 2));
                if (i < sections.Count && sections[i] == vm.Section)
                    dc.DrawRectangle(null, KiwiStyle.MakePen(KiwiPalette.Active.Accent, 2), cell, 4, 4);
                x += w;
            }
        }
    }
}
