using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Audio.Effects;
using Tortarix.Core;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Track = Tortarix.Sequencer.Model.Track;

namespace Tortarix.UI.Song.Mix;

/// <summary>
/// The mix tab: a channel strip per track (meter and spectrum, fader on the <see cref="DbScale"/>
/// law, pan, mute, solo, EQ and track effects) and the master strip (meter, volume, EQ, master
/// effects), with the Advanced switch and Harmonize on top. Meters read
/// <see cref="MixMeteringService"/> and redraw on each of its updates.
/// </summary>
internal sealed class MasterMixerView : UserControl
{
    /// <summary>The EQ band gains (Low, Mid, High) a strip shows as knobs.</summary>
    private static readonly int[] EqGainMacros = [0, 1, 2];

    private readonly StackPanel _strips = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly List<Strip> _trackStrips = [];
    private readonly CheckBox _advanced;
    private readonly Button _harmonize;
    private readonly TextBlock _harmonizeStatus;
    private Strip? _masterStrip;
    /// <summary>
    /// This is the track list the strips were built from. It is compared by reference to tell a new
    /// list from changed values.
    /// </summary>
    private IReadOnlyList<Track>? _builtFor;

    public MasterMixerView(MasterMixerViewModel vm)
    {
        VM = vm;
        _advanced = new CheckBox { Content = "Advanced", IsChecked = vm.Advanced, VerticalAlignment = VerticalAlignment.Center };
        _advanced.IsCheckedChanged += (_, _) =>
        {
            // The view model is toggled only when the box differs from it, because setting
            // IsChecked from the view model raises this handler too.
            if (_advanced.IsChecked != VM.Advanced) VM.ToggleAdvanced();
        };
        _harmonize = new Button { Content = "Harmonize", VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(_harmonize, "Listen to the mix and clear frequency clashes between tracks");
        // The button is disabled while harmonizing runs, through the Harmonizing property.
        _harmonize.Click += async (_, _) => await VM.HarmonizeAsync();
        _harmonizeStatus = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
        };

        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(KiwiStyle.SectionHeader("Mixer"));
        top.Children.Add(_advanced);
        top.Children.Add(_harmonize);
        top.Children.Add(_harmonizeStatus);
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(_strips);
        Content = root;

        vm.PropertyChanged += (_, e) => OnViewModelChanged(e.PropertyName);
        // A metering update only redraws the meters; each meter reads its snapshot when it
        // renders.
        vm.Metering.Updated += () =>
        {
            foreach (var strip in _trackStrips) strip.Meter.InvalidateVisual();
            _masterStrip?.Meter.InvalidateVisual();
        };
        Rebuild();
    }

    public MasterMixerViewModel VM { get; }

    public void Connect(IMessageBus bus) => VM.Receive(bus);

    private void OnViewModelChanged(string? name)
    {
        switch (name)
        {
            case nameof(MasterMixerViewModel.Tracks):
                // A new list means tracks came or went; otherwise only values changed, and the
                // strips are refreshed in place so a fader drag is not interrupted.
                if (!ReferenceEquals(_builtFor, VM.Tracks)) Rebuild();
                else Refresh();
                break;
            case nameof(MasterMixerViewModel.SelectedTrack):
                foreach (var strip in _trackStrips) strip.ShowSelected(ReferenceEquals(strip.Track, VM.SelectedTrack));
                break;
            case nameof(MasterMixerViewModel.Advanced):
                _advanced.IsChecked = VM.Advanced;
                // Before the first Rebuild the master strip is null, hence the null check.
                foreach (var strip in _trackStrips.Append(_masterStrip)) strip?.ShowAdvanced(VM.Advanced);
                break;
            case nameof(MasterMixerViewModel.Harmonizing):
            case nameof(MasterMixerViewModel.HarmonizeStatus):
                _harmonize.IsEnabled = !VM.Harmonizing;
                _harmonizeStatus.Text = VM.HarmonizeStatus;
                break;
        }
    }

    private void Rebuild()
    {
        // The list is recorded before the strips are built, so later notifications for the same
        // list only refresh.
        _builtFor = VM.Tracks;
        _strips.Children.Clear();
        _trackStrips.Clear();
        foreach (var track in VM.Tracks)
        {
            var strip = new Strip(this, track);
            _trackStrips.Add(strip);
            _strips.Children.Add(strip.Root);
        }
        // The master strip is built again as well, and always sits last.
        _masterStrip = new Strip(this, null);
        _strips.Children.Add(_masterStrip.Root);
        // New strips start with no selection border and with the advanced rows shown. Replaying
        // both properties brings them in line with the view model.
        Refresh();
        OnViewModelChanged(nameof(MasterMixerViewModel.SelectedTrack));
        OnViewModelChanged(nameof(MasterMixerViewModel.Advanced));
    }

    private void Refresh()
    {
        foreach (var strip in _trackStrips) strip.Refresh();
        _masterStrip?.Refresh();
    }

    /// <summary>One channel strip; the master strip when it has no track.</summary>
    private sealed class Strip
    {
        private readonly MasterMixerView _view;
        private readonly Border _root;
        private readonly GainFader _fader = new();
        private readonly TextBlock _gainText = new() { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
        private readonly KiwiSlider? _pan;
        private readonly ToggleButton? _mute, _solo;
        private readonly Panel _advancedRows = new StackPanel { Spacing = 4 };
        private readonly List<(int Macro, KiwiKnob Knob)> _eq = [];
        /// <summary>
        /// This is true while Refresh writes model values into the controls. The handlers that
        /// check it skip writing back.
        /// </summary>
        private bool _refreshing;

        public Strip(MasterMixerView view, Track? track)
        {
            _view = view;
            Track = track;
            var vm = view.VM;
            // The source is evaluated on each render. A track with no snapshot under its native id
            // shows an empty meter.
            Meter = new MeterView(() => track is null ? vm.Metering.Master
                : vm.Metering.Tracks.TryGetValue(track.NativeTrackId, out var s) ? s : null);

            var stack = new StackPanel { Spacing = 6, Width = 124 };
            var name = new Button
            {
                Content = track?.Name ?? "Master",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 12,
            };
            if (track is not null) name.Click += (_, _) => vm.SelectTrack(track);
            stack.Children.Add(name);

            var meterAndFader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
            meterAndFader.Children.Add(Meter);
            meterAndFader.Children.Add(_fader);
            stack.Children.Add(meterAndFader);
            stack.Children.Add(_gainText);
            // The master fader position is passed as the master volume directly, while track
            // positions are mapped to gain through DbScale.
            _fader.ValueChanged = position =>
            {
                if (_refreshing) return;
                if (track is null) vm.SetMasterVolume((float)position);
                else vm.SetVolume(track, DbScale.PositionToGain(position));
            };

            if (track is not null)
            {
                _mute = new ToggleButton { Content = "M", FontSize = 11 };
                _solo = new ToggleButton { Content = "S", FontSize = 11 };
                _mute.IsCheckedChanged += (_, _) => { if (!_refreshing) vm.ToggleMute(track); };
                _solo.IsCheckedChanged += (_, _) => { if (!_refreshing) vm.ToggleSolo(track); };
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
                buttons.Children.Add(_mute);
                buttons.Children.Add(_solo);
                stack.Children.Add(buttons);

                _pan = new KiwiSlider(-1, 1) { Height = 24, LeftLabel = "L", RightLabel = "R" };
                _pan.ValueChanged = v => { if (!_refreshing) vm.SetPan(track, (float)v); };
                _advancedRows.Children.Add(_pan);
            }

            // There is one knob for each EQ gain macro index: 0, 1 and 2.
            foreach (var macro in EqGainMacros)
            {
                var descriptor = EffectCatalog.Equalizer.Macros[macro];
                var knob = new KiwiKnob(new KiwiKnobViewModel { Label = descriptor.Label }) { Radius = 14, PenWidth = 3 };
                knob.ValueChanged = v =>
                {
                    knob.VM.DisplayText = descriptor.FormatDisplay(v);
                    if (track is null) vm.SetMasterEqMacro(macro, v);
                    else vm.SetEqMacro(track, macro, v);
                };
                _eq.Add((macro, knob));
            }
            var eqRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var (_, knob) in _eq) eqRow.Children.Add(knob);
            _advancedRows.Children.Add(eqRow);
            stack.Children.Add(_advancedRows);

            var fx = new Button { Content = "FX", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            fx.Click += (_, _) =>
            {
                if (track is null)
                    new MasterEffectsFlyout(fx, vm.MasterEffects, vm.EffectService, vm.CompositionService).Show();
                else
                    new TrackEffectsFlyout(fx, track, vm.EffectService, Refresh).Show();
            };
            stack.Children.Add(fx);

            _root = new Border
            {
                Child = stack,
                VerticalAlignment = VerticalAlignment.Top,
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(8),
                Background = KiwiStyle.MakeBrush(KiwiPalette.Active.SurfaceRaised),
                BorderThickness = new Thickness(1),
            };
        }

        public Track? Track { get; }
        public MeterView Meter { get; }
        public Control Root => _root;

        public void ShowSelected(bool selected) =>
            _root.BorderBrush = selected ? KiwiStyle.MakeBrush(KiwiPalette.Active.Accent) : KiwiStyle.MakeBrush(KiwiPalette.Active.Border);

        public void ShowAdvanced(bool advanced) => _advancedRows.IsVisible = advanced;

        public void Refresh()
        {
            var vm = _view.VM;
            // The finally block clears the flag even if reading a value throws, so later user
            // edits are not ignored.
            _refreshing = true;
            try
            {
                if (Track is null)
                {
                    float volume = vm.GetMasterVolume();
                    _fader.Value = volume;
                    // Master volume is shown with the Volume effect's first macro format; track
                    // gain is shown in dB.
                    _gainText.Text = EffectCatalog.Volume.Macros[0].FormatDisplay(volume);
                }
                else
                {
                    _fader.Value = DbScale.GainToPosition(Track.Volume);
                    _gainText.Text = DbScale.FormatDb(Track.Volume) + " dB";
                    // Mute, solo and pan are created only for track strips, which is the case in
                    // this branch.
                    _mute!.IsChecked = Track.Muted;
                    _solo!.IsChecked = Track.Solo;
                    _pan!.Value = Track.Pan;
                }
                bool eqOn = Track is null ? vm.IsMasterEqEnabled() : vm.IsEqEnabled(Track);
                foreach (var (macro, knob) in _eq)
                {
                    float value = Track is null ? vm.GetMasterEqMacro(macro) : vm.GetEqMacro(Track, macro);
                    knob.VM.Value = value;
                    knob.VM.DisplayText = EffectCatalog.Equalizer.Macros[macro].FormatDisplay(value);
                    // When EQ is off, the knobs are dimmed to half opacity but stay shown.
                    knob.Opacity = eqOn ? 1 : 0.5;
                }
            }
            finally
            {
                _refreshing = false;
            }
        }
    }

    /// <summary>A channel's spectrum over its left and right level bars (RMS filled, peak as a line).</summary>
    internal sealed class MeterView(Func<TrackMeterSnapshot?> source) : Control
    {
        /// <summary>
        /// The meter is 36 px wide and 164 px high: 40 px of spectrum, a 4 px gap, and 120 px of
        /// bars.
        /// </summary>
        private const double W = 36, SpectrumH = 40, BarsH = 120, Gap = 4;

        protected override Size MeasureOverride(Size availableSize) => new(W, SpectrumH + Gap + BarsH);

        public override void Render(DrawingContext dc)
        {
            var bg = KiwiStyle.MakeBrush("#0B1408");
            var fill = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
            var peakPen = KiwiStyle.MakePen(KiwiPalette.Active.AccentBright, 1.5);
            dc.DrawRectangle(bg, null, new Rect(0, 0, W, SpectrumH), 3, 3);
            dc.DrawRectangle(bg, null, new Rect(0, SpectrumH + Gap, W, BarsH), 3, 3);
            if (source() is not { } meter) return;

            var bins = meter.Spectrum;
            // The bins share the width evenly; 36 bins would be 1 px each.
            double binW = W / bins.Length;
            for (int i = 0; i < bins.Length; i++)
            {
                // Bin values are clamped to 0..1 of the spectrum height, and empty bins draw
                // nothing.
                double h = Math.Clamp(bins[i], 0, 1) * SpectrumH;
                if (h > 0) dc.FillRectangle(fill, new Rect(i * binW, SpectrumH - h, binW, h));
            }

            // Each bar is (36 - 4) / 2 = 16 px wide, and the right bar starts at 20 px.
            double barW = (W - Gap) / 2, top = SpectrumH + Gap;
            DrawBar(0, meter.RmsL, meter.PeakL);
            DrawBar(barW + Gap, meter.RmsR, meter.PeakR);

            void DrawBar(double x, float rms, float peak)
            {
                // Levels use the same DbScale position as the fader, so a meter and its fader line
                // up.
                double rmsH = DbScale.GainToPosition(rms) * BarsH;
                if (rmsH > 0) dc.FillRectangle(fill, new Rect(x, top + BarsH - rmsH, barW, rmsH));
                double peakY = top + BarsH - DbScale.GainToPosition(peak) * BarsH;
                // A zero peak draws no line.
                if (peak > 0) dc.DrawLine(peakPen, new Point(x, peakY), new Point(x + barW, peakY));
            }
        }
    }

    /// <summary>A vertical fader over 0 (bottom) to 1 (top); press or drag sets the position.</summary>
    private sealed class GainFader : Control
    {
        private const double W = 24, H = 164, Thumb = 10;
        private double _value;
        private bool _dragging;

        public GainFader() => Cursor = new Cursor(StandardCursorType.SizeNorthSouth);

        public Action<double>? ValueChanged { get; set; }

        public double Value
        {
            get => _value;
            // Clamping keeps a drag past either end in the 0..1 range.
            set { _value = Math.Clamp(value, 0, 1); InvalidateVisual(); }
        }

        protected override Size MeasureOverride(Size availableSize) => new(W, H);

        public override void Render(DrawingContext dc)
        {
            // The thumb travels 164 - 10 = 154 px. A value of 1 puts its top at y = 0, and a value
            // of 0 puts it at y = 154.
            double travel = H - Thumb, y = (1 - _value) * travel;
            dc.DrawRectangle(KiwiStyle.MakeBrush(KiwiPalette.Active.Input), null, new Rect(W / 2 - 2, Thumb / 2, 4, travel), 2, 2);
            dc.DrawRectangle(KiwiStyle.MakeBrush(KiwiPalette.Active.Accent), null, new Rect(W / 2 - 2, y + Thumb / 2, 4, travel - y), 2, 2);
            dc.DrawRectangle(KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), null, new Rect(0, y, W, Thumb), 3, 3);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            _dragging = true;
            // Capture keeps move and release events coming while the pointer is outside the fader.
            e.Pointer.Capture(this);
            SetFrom(e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_dragging) SetFrom(e.GetPosition(this));
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            _dragging = false;
            e.Pointer.Capture(null);
        }

        private void SetFrom(Point p)
        {
            // This inverts the render mapping: y = 5 gives 1 and y = 159 gives 0, and points
            // beyond are clamped by Value.
            Value = 1 - (p.Y - Thumb / 2) / (H - Thumb);
            // The callback gets the clamped value on every press and move, even when the value has
            // not changed.
            ValueChanged?.Invoke(_value);
        }
    }
}
