using Avalonia.Controls;
using Tortarix.UI.Instruments.Piano;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// The note grid's guide overlays as toggles: the settings dialog lists them, and the piano
/// roll's guide toggle (≡ with its chevron) opens them on a right click.
/// </summary>
internal sealed class GuideOverlayController
{
    private readonly PianoEditor _piano;
    private readonly EditorVisuals _visuals;

    public GuideOverlayController(PianoEditor piano, TheoryPanel theory, EditorVisuals visuals)
    {
        _piano = piano;
        _visuals = visuals;
    }

    public IEnumerable<(string Label, Func<bool> IsOn, Action<bool> Changed)> GetOverlayToggles()
    {
        yield return ("Note guides", () => _piano.ShowGuides, on =>
        {
            _piano.ShowGuides = on;
            _piano.GuideToggle.IsChecked = on;
        });
        yield return ("Melody tint", () => _visuals.ShowMelodyTint, on => Set(() => _visuals.ShowMelodyTint = on));
        yield return ("Density range", () => _visuals.ShowDensityRange, on => Set(() => _visuals.ShowDensityRange = on));
        yield return ("Scale focus", () => _visuals.ScaleFocusMode, on => Set(() => _visuals.ScaleFocusMode = on));
        yield return ("Note effects", () => _visuals.ShowEffects, on => Set(() => _visuals.ShowEffects = on));
    }

    /// <summary>Gives the editor's guide toggle a menu of the overlays (its chevron's promise).</summary>
    public void Wire(PianoEditor editor)
    {
        var menu = new MenuFlyout();
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            foreach (var (label, isOn, changed) in GetOverlayToggles())
            {
                var item = new MenuItem { Header = label, ToggleType = MenuItemToggleType.CheckBox, IsChecked = isOn() };
                item.Click += (_, _) => changed(!isOn());
                menu.Items.Add(item);
            }
        };
        editor.GuideToggle.ContextFlyout = menu;
    }

    private void Set(Action change)
    {
        change();
        _visuals.Apply();
    }
}
