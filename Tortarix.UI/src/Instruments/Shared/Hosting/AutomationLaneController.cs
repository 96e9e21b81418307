using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Tortarix.Audio.Effects;
using Tortarix.Core;
using Tortarix.Core.Effects;
using Tortarix.Projects;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Instruments.Piano;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// The automation lanes of the selected track's section (its placement's
/// <see cref="PatternPlacement.AutomationLanes"/>), in the sound-design drawer: one row per lane,
/// reshaped or removed there, and an add row that draws a new lane for a macro of one of the
/// section's enabled effects from a shape (<see cref="AutomationShapeGenerator"/>) over the
/// section. Playback reads the lanes; every change is announced as an
/// <see cref="AutomationLanesChangedMessage"/>.
/// </summary>
internal sealed class AutomationLaneController
{
    /// <summary>Playback automates the first three macros of an effect (Macro0..Macro2).</summary>
    private const int AutomatableMacros = 3;

    private readonly CompositionService _composition;
    private readonly IMessageBus _bus;
    private readonly StackPanel _lanes = new() { Spacing = 2 };
    private readonly List<EffectDescriptor> _effects = [];
    private readonly KiwiComboBox _effect = new() { FontSize = 13, MinWidth = 110, PlaceholderText = "Effect…" };
    private readonly KiwiComboBox _macro = new() { FontSize = 13, MinWidth = 90 };
    private readonly KiwiComboBox _shape = new() { FontSize = 13, MinWidth = 90 };
    private readonly Button _add;

    public AutomationLaneController(CompositionService composition, PianoEditor piano, IMessageBus bus)
    {
        _composition = composition;
        _bus = bus;
        // The shape list never changes, and it starts on the first shape.
        foreach (var shape in Enum.GetValues<AutomationShape>()) _shape.Items.Add(shape);
        _shape.SelectedIndex = 0;
        _effect.SelectionChanged += (_, _) => FillMacros();
        _add = new Button { Content = "+ Lane", FontSize = 13, Focusable = false };
        _add.Click += (_, _) => AddLane();

        var addRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { _effect, _macro, _shape, _add },
        };
        Panel = new StackPanel
        {
            Spacing = 4,
            Children = { EditorStripHelpers.StripLabel("Automation"), _lanes, addRow },
        };

        // Adding or removing a lane also publishes AutomationLanesChangedMessage, so every edit
        // rebuilds the whole panel and resets the effect choice to the first effect.
        bus.Subscribe<TrackChangedMessage>(_ => Refresh());
        bus.Subscribe<SectionChangedMessage>(_ => Refresh());
        bus.Subscribe<AutomationLanesChangedMessage>(_ => Refresh());
        Refresh();
    }

    public Control Panel { get; }

    private PatternPlacement? Placement => _composition.FindPlacement(_composition.CurrentSection, _composition.CurrentTrack);

    private void Refresh()
    {
        // Both effect lists are cleared together: _effects[i] must stay the descriptor shown at
        // _effect.Items[i].
        _lanes.Children.Clear();
        _effect.Items.Clear();
        _effects.Clear();
        var placement = Placement;
        // With no placement for the current section and track, the panel is hidden.
        Panel.IsVisible = placement is not null;
        if (placement is null || _composition.CurrentTrack is not { } track) return;

        foreach (var lane in placement.AutomationLanes)
            _lanes.Children.Add(LaneRow(placement, lane));
        foreach (var effect in TrackEffectRouter.GetAllEffects(track, placement).Where(e => e.Enabled))
        {
            // Effects missing from the catalog are left out of both lists, which keeps them
            // aligned.
            if (Describe(effect.Slot) is not { } descriptor) continue;
            _effects.Add(descriptor);
            _effect.Items.Add(descriptor.Name);
        }
        _effect.SelectedIndex = _effect.Items.Count > 0 ? 0 : -1;
        // This runs even when the index does not change, such as -1 staying -1 when there are no
        // effects, so the macro list never shows a stale effect.
        FillMacros();
    }

    private Control LaneRow(PatternPlacement placement, AutomationLane lane)
    {
        // A row's combo starts with no selection, so picking any shape, even the lane's current
        // one, reshapes it.
        var shape = new KiwiComboBox { FontSize = 13, MinWidth = 90, PlaceholderText = "Shape…" };
        foreach (var s in Enum.GetValues<AutomationShape>()) shape.Items.Add(s);
        shape.SelectionChanged += (_, _) =>
        {
            if (shape.SelectedItem is not AutomationShape chosen) return;
            while (lane.Points.Count > 0) lane.RemovePoint(0);
            foreach (var point in AutomationShapeGenerator.Generate(chosen, 0, placement.LengthTicks)) lane.AddPoint(point);
            _bus.Publish(new AutomationLanesChangedMessage());
        };
        var remove = new Button { Content = "×", FontSize = 13, Focusable = false };
        remove.Click += (_, _) =>
        {
            placement.AutomationLanes.Remove(lane);
            _bus.Publish(new AutomationLanesChangedMessage());
        };
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    // When an effect is not in the catalog, the row shows the slot's enum name.
                    Text = $"{Describe(lane.Slot)?.Name ?? lane.Slot.ToString()} · {MacroLabel(lane.Slot, lane.ParameterName)}",
                    FontSize = 13,
                    MinWidth = 200,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = KiwiStyle.MakeBrush(KiwiPalette.SubText1),
                },
                shape,
                remove,
            },
        };
    }

    private void FillMacros()
    {
        _macro.Items.Clear();
        if (SelectedEffect is { } descriptor)
        {
            // Only the first three macros are listed, so a combo index is also the macro number.
            foreach (var macro in descriptor.Macros.Take(AutomatableMacros)) _macro.Items.Add(macro.Label);
        }
        _macro.SelectedIndex = _macro.Items.Count > 0 ? 0 : -1;
        // With no macro to pick, "+ Lane" stays disabled.
        _add.IsEnabled = _macro.SelectedIndex >= 0;
    }

    private void AddLane()
    {
        // Each value is checked again at click time, because the selections can change after
        // FillMacros.
        if (Placement is not { } placement || SelectedEffect is not { } descriptor
            || _macro.SelectedIndex < 0 || _shape.SelectedItem is not AutomationShape shape)
            return;

        // The name encodes the macro's index, so the second macro becomes "Macro1". MacroLabel
        // parses it back.
        var lane = new AutomationLane { Slot = descriptor.Slot, ParameterName = $"Macro{_macro.SelectedIndex}" };
        foreach (var point in AutomationShapeGenerator.Generate(shape, 0, placement.LengthTicks)) lane.AddPoint(point);
        // One lane per parameter: a new shape for the same macro replaces the old lane.
        placement.AutomationLanes.RemoveAll(l => l.Slot == lane.Slot && l.ParameterName == lane.ParameterName);
        placement.AutomationLanes.Add(lane);
        _bus.Publish(new AutomationLanesChangedMessage());
    }

    private EffectDescriptor? SelectedEffect =>
        _effect.SelectedIndex >= 0 && _effect.SelectedIndex < _effects.Count ? _effects[_effect.SelectedIndex] : null;

    private static EffectDescriptor? Describe(AudioEffectSlot slot) => EffectCatalog.All.FirstOrDefault(d => d.Slot == slot);

    private static string MacroLabel(AudioEffectSlot slot, string parameterName) =>
        parameterName.StartsWith("Macro") && int.TryParse(parameterName.AsSpan("Macro".Length), out var index) && Describe(slot) is { } d && index < d.Macros.Count
            ? d.Macros[index].Label
            : parameterName;
}
