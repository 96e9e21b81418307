using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// The CC controls an SFZ instrument declares (its labelled <c>cc</c> opcodes), one knob each,
/// appended to the effect strip's row. A turn sends the controller to the instrument and keeps the
/// value as the track's override; the group shows only for an instrument that has such controls.
/// </summary>
internal sealed class SfzCcStrip
{
    private readonly IInstrumentCapabilities _capabilities;
    private readonly IMidiOutput _midi;
    private readonly CompositionService _composition;
    private readonly StackPanel _group;

    public SfzCcStrip(IInstrumentCapabilities capabilities, IMidiOutput midi, CompositionService composition, IMessageBus bus)
    {
        _capabilities = capabilities;
        _midi = midi;
        _composition = composition;
        Separator = EditorStripHelpers.MakeToolbarSeparator();
        _group = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        GroupPanel = _group;
        // Starts with no track, so the group and separator stay hidden until a TrackChangedMessage
        // arrives.
        Rebuild(null);

        bus.Subscribe<TrackChangedMessage>(msg => Rebuild(msg.Track));
        bus.Subscribe<InstrumentAssignedMessage>(msg =>
        {
            // An assignment to any track other than the one shown leaves the knobs as they are.
            if (ReferenceEquals(msg.Track, composition.CurrentTrack)) Rebuild(msg.Track);
        });
    }

    public Control Separator { get; }
    public Control GroupPanel { get; }

    private void Rebuild(Track? track)
    {
        _group.Children.Clear();
        // A null or empty instrument id gives no knobs, which hides both the group and the
        // separator.
        var parameters = track?.InstrumentId is { Length: > 0 } id ? _capabilities.GetParameters(id) : [];
        foreach (var parameter in parameters)
            _group.Children.Add(Knob(track!, parameter));
        Separator.IsVisible = GroupPanel.IsVisible = _group.Children.Count > 0;
    }

    private KiwiKnob Knob(Track track, InstrumentParameter parameter)
    {
        // A stored override wins over the declared default. A missing dictionary or key falls back
        // to the default.
        float value = track.CcOverrides.AsDictionary?.GetValueOrDefault(parameter.Id, parameter.DefaultValue) ?? parameter.DefaultValue;
        var vm = new KiwiKnobViewModel { Label = parameter.Label, Value = value, DisplayText = Percent(value) };
        var knob = new KiwiKnob(vm) { Radius = 14, PenWidth = 3, Margin = new Thickness(2, 0) };
        ToolTip.SetTip(knob, $"{parameter.Label} (CC {parameter.Id})");
        knob.ValueChanged = v =>
        {
            vm.DisplayText = Percent(v);
            track.CcOverrides.Set(parameter.Id, v);
            // The 0–1 knob value is scaled to the 0–127 CC range. For example, 0.5 gives
            // Math.Round(63.5) = 64.
            _midi.SendCC(track.NativeTrackId, track.InstrumentId ?? "", (byte)parameter.Id, (byte)Math.Round(v * 127));
        };
        return knob;
    }

    /// <summary>
    /// For example, 0.25 shows as "25%".
    /// </summary>
    private static string Percent(float value) => $"{Math.Round(value * 100)}%";
}
