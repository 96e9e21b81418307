using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>
/// The strip above the step grid: the layer tabs (groove, fill, accents) with their add, remove
/// and placement buttons, and, while steps are selected, the buttons that nudge the selection's
/// values and open the condition and sound popups.
/// </summary>
internal sealed class DrumEditorToolbar : Border
{
    private readonly WrapPanel _row = new() { Orientation = Orientation.Horizontal, ItemSpacing = 4, LineSpacing = 4 };
    private DrumStepEditorViewModel? _vm;
    private Func<Track?> _getTrack = () => null;
    private string _shown = "";

    public DrumEditorToolbar() => Child = _row;

    /// <summary>Raised after every edit the toolbar makes.</summary>
    public Action? Edited;

    public void Attach(DrumStepEditorViewModel vm, Func<Track?> getTrack)
    {
        // Unhooks the previous view model so a replaced one no longer rebuilds this row.
        if (_vm is not null) _vm.PropertyChanged -= OnViewModelChanged;
        _vm = vm;
        _getTrack = getTrack;
        vm.PropertyChanged += OnViewModelChanged;
        Rebuild();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties trigger a rebuild here. Edit rebuilds after its own changes,
        // and the key check in Rebuild drops any rebuild that would show nothing new.
        if (e.PropertyName is nameof(DrumStepEditorViewModel.Pattern) or nameof(DrumStepEditorViewModel.ActiveTab))
            Rebuild();
    }

    /// <summary>
    /// The buttons are built again only when what they show changed, not on every value drag.
    /// </summary>
    private void Rebuild()
    {
        var vm = _vm;
        var pattern = vm?.Pattern;
        // The key must hold every value the buttons display. A value shown but left out of it
        // leaves the row stale after that value changes. Accents add their name and bar count.
        string shown = pattern is null ? "" : string.Join("|",
            vm!.ActiveTab, vm.ActiveAccentIndex, vm.HasFill, vm.ResolvedFillBar, vm.SelectionCount,
            vm.PrimaryVoice, vm.PrimaryStep, string.Join(",", pattern.Accents.Select(a => a.Name + a.PlayEveryNBars)));
        if (shown == _shown) return;
        _shown = shown;
        // The row is rebuilt from scratch, so every button closure captures the view model,
        // pattern and index current at this build.
        _row.Children.Clear();
        if (vm is null || pattern is null) return;

        AddTab("Groove", vm.ActiveTab == DrumStepEditorViewModel.Tab.Groove,
            () => vm.SwitchTab(DrumStepEditorViewModel.Tab.Groove));
        if (vm.HasFill)
            AddTab("Fill", vm.ActiveTab == DrumStepEditorViewModel.Tab.Fill,
                () => vm.SwitchTab(DrumStepEditorViewModel.Tab.Fill));
        else
            AddButton("+ Fill", "Add a fill, played instead of the groove on one bar", () => Edit(v => v.CreateFill()));

        for (int i = 0; i < pattern.Accents.Count; i++)
        {
            // The copy gives each tab its own index. The for loop variable is shared across
            // iterations and would hold the final count once the loop ends.
            int index = i;
            AddTab(pattern.Accents[i].Name,
                vm.ActiveTab == DrumStepEditorViewModel.Tab.Accent && vm.ActiveAccentIndex == i,
                () => vm.SwitchToAccent(index));
        }
        AddButton("+ Accent", "Add an accent layer, played over the groove every few bars", () => Edit(v => v.CreateAccent()));

        if (vm.ActiveTab == DrumStepEditorViewModel.Tab.Fill && vm.HasFill)
        {
            AddCaption("bar");
            AddButton("◀", "Play the fill a bar earlier", () => Edit(v => v.DecrementFillBar()));
            AddCaption(vm.ResolvedFillBar.ToString());
            AddButton("▶", "Play the fill a bar later", () => Edit(v => v.IncrementFillBar()));
            AddButton("✕ Fill", "Remove the fill", () => Edit(v => v.RemoveFill()));
        }
        else if (vm.ActiveTab == DrumStepEditorViewModel.Tab.Accent && vm.ActiveAccentIndex >= 0)
        {
            // Captured at build time. Since every Edit rebuilds, the buttons always act on the
            // accent that was on screen when clicked.
            int index = vm.ActiveAccentIndex;
            AddCaption("every");
            AddButton("◀", "Play the accent more often", () => Edit(v => v.DecrementAccentBars(index)));
            AddCaption($"{pattern.Accents[index].PlayEveryNBars} bars");
            AddButton("▶", "Play the accent less often", () => Edit(v => v.IncrementAccentBars(index)));
            AddButton("✕ Accent", "Remove this accent", () => Edit(v => v.RemoveAccent(index)));
        }

        if (vm.SelectionCount > 0) AddSelectionTools(vm, pattern);
    }

    private void AddSelectionTools(DrumStepEditorViewModel vm, Sequencer.Drums.DrumPattern pattern)
    {
        // An out-of-range primary voice drops the name part of the caption. The step is shown
        // 1-based.
        string primary = vm.PrimaryVoice >= 0 && vm.PrimaryVoice < pattern.Voices.Length
            ? $" · {pattern.Voices[vm.PrimaryVoice].DisplayName} {vm.PrimaryStep + 1}" : "";
        AddCaption($"  {vm.SelectionCount} selected{primary}");
        // One click moves velocity by 0.05, chance by 5, nudge by 4 and ratchet by 1, in each
        // direction.
        AddStepper("vel", "velocity", v => v.AdjustSelectedVelocity(-0.05f), v => v.AdjustSelectedVelocity(0.05f));
        AddStepper("chance", "chance", v => v.AdjustSelectedProbability(-5), v => v.AdjustSelectedProbability(5));
        AddStepper("nudge", "timing nudge", v => v.AdjustSelectedMicroTiming(-4), v => v.AdjustSelectedMicroTiming(4));
        AddStepper("ratchet", "repeats", v => v.AdjustSelectedRatchet(-1), v => v.AdjustSelectedRatchet(1));

        // The click handler is added afterwards because the popup needs the button itself as its
        // anchor.
        var condition = AddButton("Condition…", "When the selected steps play", null);
        condition.Click += (_, _) => new DrumConditionPopup(vm, condition).Open();

        var track = _getTrack();
        // The Sound button exists only with a track and when the popup says it can offer sounds
        // for it.
        if (track is not null && DrumSoundPopup.CanOffer(vm, track))
        {
            var sound = AddButton("Sound…", "Which kit drum the selected steps play", null);
            sound.Click += (_, _) => new DrumSoundPopup(vm, track, sound).Open();
        }
    }

    private void AddStepper(string caption, string what, Action<DrumStepEditorViewModel> less, Action<DrumStepEditorViewModel> more)
    {
        AddCaption(caption);
        AddButton("−", "Lower the " + what, () => Edit(less));
        AddButton("+", "Raise the " + what, () => Edit(more));
    }

    /// <summary>
    /// Edits land on the pattern the section owns: it is resolved first, as the grid's own edits
    /// do; if that is refused, nothing changes.
    /// </summary>
    private async void Edit(Action<DrumStepEditorViewModel> apply)
    {
        var vm = _vm;
        if (vm?.Pattern is null) return;
        if (vm.RequestEdit is not null)
        {
            // vm was captured before the await, so the edit lands on the view model that was
            // attached at click time.
            var editable = await vm.RequestEdit();
            if (editable is null) return;
            // The resolved pattern replaces the shown one before apply runs, so the change is made
            // on the editable instance. A refusal returns before anything is applied.
            vm.Pattern = editable;
        }
        apply(vm);
        // The explicit rebuild picks up values the edit changed that raise no Pattern or ActiveTab
        // change.
        Rebuild();
        Edited?.Invoke();
    }

    private void AddTab(string name, bool active, Action select)
    {
        var tab = AddButton(name, "Edit this layer", () => select());
        tab.Background = KiwiStyle.MakeBrush(active ? KiwiPalette.Active.Accent : KiwiPalette.Active.Surface);
        tab.Foreground = KiwiStyle.MakeBrush(active ? KiwiPalette.Active.Bg : KiwiPalette.Active.TextPrimary);
    }

    private Button AddButton(string content, string tooltip, Action? click)
    {
        var button = DrumPopupButtons.Small(content, tooltip);
        if (click is not null) button.Click += (_, _) => click();
        _row.Children.Add(button);
        return button;
    }

    private void AddCaption(string text) => _row.Children.Add(new TextBlock
    {
        Text = text,
        FontSize = 11,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
    });
}
