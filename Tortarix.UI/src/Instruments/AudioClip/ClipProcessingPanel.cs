/*
 * Side panel that edits the processing settings of one audio clip: gain, fades, filter, a
 * three-band EQ, dynamics, pitch and toggles. ShowFor selects the clip and track and rebuilds a
 * set of titled cards. Each slider, picker or toggle writes its new value straight into the clip's
 * model. After every change the panel stops the previous preview voice and starts a fresh one
 * through the clip output, so the edit can be heard immediately.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.UI.Core.Controls;
using Palette = Tortarix.UI.Core.Theme.KiwiPalette;

namespace Tortarix.UI.Instruments.AudioClip;

/// <summary>Bottom-docked editor panel for the selected clip's processing settings.</summary>
internal sealed class ClipProcessingPanel : UserControl
{
    private const double PanelWidth = 280;

    private readonly StackPanel _body;
    private readonly IAudioClipOutput _clipOutput;
    private Tortarix.Sequencer.Model.AudioClip? _clip;
    /// <summary>
    /// A value of -1 means no preview voice is playing. Preview stops a voice only when this id is
    /// positive.
    /// </summary>
    private int _previewClipId = -1;
    /// <summary>
    /// Holds the track the current preview voice was started on, so the voice is stopped on that
    /// track even if a different track has since been selected.
    /// </summary>
    private int _previewTrackId = -1;
    private Track? _track;

    public ClipProcessingPanel(IAudioClipOutput clipOutput)
    {
        _clipOutput = clipOutput;
        Width = PanelWidth;
        Background = Avalonia.Media.SolidColorBrush.Parse(Palette.Active.Surface);
        Padding = new Avalonia.Thickness(12);
        // The panel stays hidden until ShowFor receives a non-null clip.
        IsVisible = false;

        _body = new StackPanel { Spacing = 10 };
        // Horizontal scrolling is off, so the cards stay within the 280-wide panel and the panel
        // only scrolls vertically.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = _body
        };
        Content = scroll;
    }

    public void ShowFor(Tortarix.Sequencer.Model.AudioClip? clip, Track? track)
    {
        _clip = clip;
        _track = track;
        // Passing a null clip hides the panel without clearing the old cards. They are rebuilt the
        // next time a clip is shown.
        IsVisible = clip is not null;
        if (clip is not null) Rebuild();
    }

    private void Rebuild()
    {
        // Old controls are cleared first because their handlers still point at the previously
        // selected clip's settings.
        _body.Children.Clear();
        if (_clip is null) return;
        // Every handler below captures this processing instance, so edits go to the clip that was
        // selected when the cards were built.
        var processing = _clip.GetOrCreateProcessing();

        // Level card
        var levelBody = NewCardBody();
        AddSlider(levelBody, "Gain", 0, 1, _clip.Gain, "", v =>
        {
            _clip.Gain = (float)v;
        });
        _body.Children.Add(BuildCard("Level", levelBody));

        // Fades card
        var fadesBody = NewCardBody();
        AddSlider(fadesBody, "Fade in", 0, 2000, processing.FadeInMs, "ms", v =>
        {
            processing.FadeInMs = (float)v;
        });
        AddSlider(fadesBody, "Fade out", 0, 2000, processing.FadeOutMs, "ms", v =>
        {
            processing.FadeOutMs = (float)v;
        });
        AddCurvePicker(fadesBody, processing);
        _body.Children.Add(BuildCard("Fades", fadesBody));

        // Filter card
        var filterBody = NewCardBody();
        AddSlider(filterBody, "High-pass", 0, 2000, processing.HighPassHz, "Hz", v =>
        {
            processing.HighPassHz = (float)v;
        });
        AddSlider(filterBody, "Low-pass", 0, 20000, processing.LowPassHz, "Hz", v =>
        {
            processing.LowPassHz = (float)v;
        });
        AddSlider(filterBody, "Resonance", 0, 24, processing.FilterResonanceDb, "dB", v =>
        {
            processing.FilterResonanceDb = (float)v;
        });
        _body.Children.Add(BuildCard("Filter", filterBody));

        // EQ card
        var eqBody = NewCardBody();
        AddEqBand(eqBody, "Low", () => processing.Band1, b => processing.Band1 = b);
        AddEqBand(eqBody, "Mid", () => processing.Band2, b => processing.Band2 = b);
        AddEqBand(eqBody, "High", () => processing.Band3, b => processing.Band3 = b);
        _body.Children.Add(BuildCard("EQ", eqBody));

        // Dynamics card
        var dynBody = NewCardBody();
        AddSlider(dynBody, "Gate", -100, 0, processing.Dynamics.GateThresholdDb, "dB", v =>
        {
            // Dynamics is read, changed and assigned back as a whole. This stores the update even
            // if the property returns a copy.
            var d = processing.Dynamics; d.GateThresholdDb = (float)v; processing.Dynamics = d;
        });
        AddSlider(dynBody, "Comp threshold", -60, 0, processing.Dynamics.CompThresholdDb, "dB", v =>
        {
            var d = processing.Dynamics; d.CompThresholdDb = (float)v; processing.Dynamics = d;
        });
        AddSlider(dynBody, "Ratio", 1, 20, processing.Dynamics.Ratio, ":1", v =>
        {
            var d = processing.Dynamics; d.Ratio = (float)v; processing.Dynamics = d;
        });
        AddSlider(dynBody, "Attack", 0, 200, processing.Dynamics.AttackMs, "ms", v =>
        {
            var d = processing.Dynamics; d.AttackMs = (float)v; processing.Dynamics = d;
        });
        AddSlider(dynBody, "Release", 0, 1000, processing.Dynamics.ReleaseMs, "ms", v =>
        {
            var d = processing.Dynamics; d.ReleaseMs = (float)v; processing.Dynamics = d;
        });
        _body.Children.Add(BuildCard("Dynamics", dynBody));

        // Transform card
        var transformBody = NewCardBody();
        AddSlider(transformBody, "Pitch", -24, 24, processing.PitchSemitones, "st", v =>
        {
            processing.PitchSemitones = (float)v;
        });
        // In the toggles, index 0 means Off and index 1 means On.
        AddToggle(transformBody, "Reverse", processing.Reversed, on => processing.Reversed = on);
        AddToggle(transformBody, "Invert polarity", processing.InvertPolarity, on => processing.InvertPolarity = on);
        _body.Children.Add(BuildCard("Transform", transformBody));
    }

    /// <summary>
    /// Each card body is a vertical stack with fixed spacing and inner margins.
    /// </summary>
    private static StackPanel NewCardBody()
    {
        return new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(12, 8, 12, 12) };
    }

    /// <summary>
    /// Builds a card from an upper-cased title bar with rounded top corners, placed above the given
    /// body, all inside a bordered and rounded frame.
    /// </summary>
    private static Border BuildCard(string title, Control body)
    {
        var titleBar = new Border
        {
            Background = Avalonia.Media.SolidColorBrush.Parse(Palette.Active.Surface),
            Padding = new Avalonia.Thickness(12, 6),
            CornerRadius = new Avalonia.CornerRadius(8, 8, 0, 0),
            Child = new TextBlock
            {
                Text = title.ToUpperInvariant(),
                FontSize = 13,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                LetterSpacing = 1,
                Foreground = Avalonia.Media.SolidColorBrush.Parse(Palette.Active.TextPrimary)
            }
        };
        var card = new Border
        {
            Background = Avalonia.Media.SolidColorBrush.Parse(Palette.Active.SurfaceRaised),
            CornerRadius = new Avalonia.CornerRadius(8),
            BorderBrush = Avalonia.Media.SolidColorBrush.Parse(Palette.Active.Border),
            BorderThickness = new Avalonia.Thickness(1),
            Child = new StackPanel { Children = { titleBar, body } }
        };
        return card;
    }

    private void AddSlider(StackPanel target, string label, double min, double max, double value, string unit,
        Action<double> apply)
    {
        var readout = new TextBlock
        {
            FontSize = 11,
            Foreground = Avalonia.Media.SolidColorBrush.Parse(Palette.Active.TextSecondary),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = Avalonia.Media.SolidColorBrush.Parse(Palette.Active.TextPrimary)
        };
        // The readout shows the starting value before any change. Each later change updates the
        // readout, writes the value through the apply callback and restarts the preview, in that
        // order.
        var slider = new KiwiSlider(min, max) { Value = value };
        readout.Text = FormatValue(value, unit);
        slider.ValueChanged += v =>
        {
            readout.Text = FormatValue(v, unit);
            apply(v);
            Preview();
        };

        // The label sits in the star column and the readout in the auto column, so the readout
        // lines up on the right. The slider goes on its own row underneath.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(labelText);
        row.Children.Add(readout);
        Grid.SetColumn(readout, 1);
        target.Children.Add(row);
        target.Children.Add(slider);
    }

    private void AddEqBand(StackPanel target, string label, Func<ClipEqBand> get, Action<ClipEqBand> set)
    {
        // Each handler calls get() again rather than reusing an earlier band value. This way a
        // frequency edit does not overwrite a gain edit made since the cards were built, and the
        // reverse.
        AddSlider(target, $"{label} freq", 20, 18000, get().FreqHz, "Hz", v =>
        {
            var b = get(); b.FreqHz = (float)v; set(b);
        });
        AddSlider(target, $"{label} gain", -24, 24, get().GainDb, "dB", v =>
        {
            var b = get(); b.GainDb = (float)v; set(b);
        });
    }

    private void AddCurvePicker(StackPanel target, ClipProcessing p)
    {
        var combo = new KiwiComboBox
        {
            ItemsSource = new[] { "Linear", "Equal power", "Exponential" },
            SelectedIndex = (int)p.Curve,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        combo.SelectionChanged += (_, _) =>
        {
            // A selection of -1, meaning nothing is selected, leaves the curve unchanged.
            if (combo.SelectedIndex < 0) return;
            p.Curve = (FadeCurve)combo.SelectedIndex;
            Preview();
        };
        target.Children.Add(new TextBlock
        {
            Text = "Curve",
            FontSize = 11,
            Foreground = Avalonia.Media.SolidColorBrush.Parse(Palette.Active.TextPrimary)
        });
        target.Children.Add(combo);
    }

    private void AddToggle(StackPanel target, string label, bool value, Action<bool> apply)
    {
        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 13,
            Foreground = Avalonia.Media.SolidColorBrush.Parse(Palette.Active.TextPrimary),
            VerticalAlignment = VerticalAlignment.Center
        };
        var toggle = new KiwiToggleGroup();
        toggle.SetItems(new[] { "Off", "On" });
        toggle.SelectedIndex = value ? 1 : 0;
        toggle.SelectionChanged += i =>
        {
            apply(i == 1);
            Preview();
        };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(labelText);
        row.Children.Add(toggle);
        Grid.SetColumn(toggle, 1);
        target.Children.Add(row);
    }

    private void Preview()
    {
        // Nothing plays until both a clip and a track have been given through ShowFor.
        if (_clip is null || _track is null) return;
        // Stop the previous preview voice and start a new one.
        if (_previewClipId > 0)
            _clipOutput.StopClip(_previewTrackId, _previewClipId, 0f, FadeCurve.Linear);
        var newId = _clipOutput.LoadClip(_clip.FilePath);
        // If loading returns an id of zero or less, no new voice starts and the stored ids are
        // left unchanged.
        if (newId <= 0) return;
        _previewTrackId = _track.NativeTrackId;
        _previewClipId = newId;
        // Playback settings come from the clip and its current trim start and end frames, so the
        // preview respects the trim.
        var p = ClipPlayback.From(_clip, _clip.TrimStartFrames, _clip.TrimEndFrames);
        _clipOutput.StartClip(_track.NativeTrackId, newId, ref p);
    }

    private static string FormatValue(double value, string unit)
    {
        // The number format depends on the unit. For example, 1234.6 with "Hz" gives "1235 Hz", a
        // gain of 0.756 with "" gives "0.76", a ratio of 4 with ":1" gives "4.0:1", and an
        // unlisted unit gets up to two decimals followed by the unit.
        return unit switch
        {
            "Hz" => $"{value:0} Hz",
            "ms" => $"{value:0} ms",
            "dB" => $"{value:0.0} dB",
            "st" => $"{value:0.0} st",
            ":1" => $"{value:0.0}:1",
            "" => $"{value:0.00}",
            _ => $"{value:0.##} {unit}"
        };
    }
}
