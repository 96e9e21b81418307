using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Audio.Voice;
using Tortarix.Generative.Generated;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Track = Tortarix.Sequencer.Model.Track;

namespace Tortarix.UI.Studio.Shell;

/// <summary>
/// Name is null when the box was left blank or held only whitespace; otherwise it is trimmed.
/// </summary>
public sealed record AddTrackResult(string? Name, TrackType Type);

public sealed record AddGeneratedTrackResult(string MasterTrackId, string RecipeId);

/// <summary>
/// SemitoneOffset comes from a box limited to -24..24.
/// </summary>
public sealed record AddLayerResult(string Name, int SemitoneOffset);

/// <summary>The kinds of track the add-track dialog offers, with their labels.</summary>
internal sealed class AddTrackDialogViewModel(IVoiceEngineFactory voiceEngines)
{
    /// <summary>
    /// The combo box lists these labels in this order, so its SelectedIndex indexes straight into
    /// this list. The first entry is the default. The voice label reads IsEngineAvailable once,
    /// when the view model is built.
    /// </summary>
    public IReadOnlyList<(TrackType Type, string Label)> Kinds { get; } =
    [
        (TrackType.Melodic, "Keys / synth"),
        (TrackType.Drums, "Drums"),
        (TrackType.Guitar, "Guitar"),
        (TrackType.Wind, "Wind"),
        (TrackType.BowedStrings, "Strings"),
        (TrackType.AudioClip, "Audio clips"),
        (TrackType.Voice, voiceEngines.IsEngineAvailable ? "Voice" : "Voice (takes play unprocessed: no voice engine)"),
        (TrackType.Generated, "Generated (follows another track)"),
    ];
}

/// <summary>Shared frame of the three track dialogs: a titled body with OK and Cancel.</summary>
internal abstract class TrackDialogBase<TResult> : Window where TResult : class
{
    protected TrackDialogBase(string title)
    {
        Title = title;
        Width = 380;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = KiwiBackgrounds.SkinTile;
    }

    protected void SetBody(params Control[] rows)
    {
        var ok = new Button { Content = "Add", IsDefault = true, Background = Brush.Parse(KiwiPalette.Primary), Foreground = Brush.Parse(KiwiPalette.Base) };
        // A null from BuildResult closes the dialog just as Cancel does.
        ok.Click += (_, _) => Close(BuildResult());
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => Close(null);
        // IsDefault and IsCancel bind Enter to Add and Escape to Cancel. Cancel comes first, so
        // Add sits at the right edge.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, ok } };
        var stack = new StackPanel { Spacing = 10 };
        foreach (var row in rows) stack.Children.Add(row);
        stack.Children.Add(buttons);
        Content = KiwiBackgrounds.StudioDialogChrome(stack);
    }

    protected static TextBlock Label(string text) => new() { Text = text, Foreground = Brush.Parse(KiwiPalette.SubText0), FontSize = 12 };

    /// <summary>The dialog's answer; null closes it as a cancel.</summary>
    protected abstract TResult? BuildResult();
}

internal sealed class AddTrackDialog : TrackDialogBase<AddTrackResult>
{
    private readonly AddTrackDialogViewModel _vm;
    private readonly TextBox _name = new() { PlaceholderText = "Name (optional)" };
    private readonly KiwiComboBox _kind = new() { HorizontalAlignment = HorizontalAlignment.Stretch };

    public AddTrackDialog(AddTrackDialogViewModel vm) : base("Add Track")
    {
        _vm = vm;
        _kind.ItemsSource = vm.Kinds.Select(k => k.Label).ToList();
        _kind.SelectedIndex = 0;
        SetBody(Label("Kind"), _kind, Label("Name"), _name);
    }

    protected override AddTrackResult? BuildResult() =>
        new(string.IsNullOrWhiteSpace(_name.Text) ? null : _name.Text.Trim(), _vm.Kinds[Math.Max(0, _kind.SelectedIndex)].Type);
}

internal sealed class AddGeneratedTrackDialog : TrackDialogBase<AddGeneratedTrackResult>
{
    private readonly List<Track> _masters;
    private readonly KiwiComboBox _master = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly KiwiComboBox _recipe = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _description = Label("");

    public AddGeneratedTrackDialog(List<Track> eligible) : base("Add Generated Track")
    {
        _masters = eligible;
        _master.ItemsSource = eligible.Select(t => t.Name).ToList();
        _master.SelectedIndex = 0;
        _recipe.ItemsSource = GeneratedTrackRecipes.All.Select(r => r.DisplayName).ToList();
        // The handler is attached before SelectedIndex is set, so the description is filled in for
        // the initial recipe too.
        _recipe.SelectionChanged += (_, _) =>
            _description.Text = _recipe.SelectedIndex >= 0 ? GeneratedTrackRecipes.All[_recipe.SelectedIndex].Description : "";
        _recipe.SelectedIndex = 0;
        _description.TextWrapping = TextWrapping.Wrap;
        SetBody(Label("Follows"), _master, Label("Recipe"), _recipe, _description);
    }

    /// <summary>
    /// With no master or no recipe selected, Add closes like Cancel.
    /// </summary>
    protected override AddGeneratedTrackResult? BuildResult() =>
        _master.SelectedIndex < 0 || _recipe.SelectedIndex < 0
            ? null
            : new(_masters[_master.SelectedIndex].Id, GeneratedTrackRecipes.All[_recipe.SelectedIndex].Id);
}

internal sealed class AddLayerDialog : TrackDialogBase<AddLayerResult>
{
    private readonly TextBox _name;
    /// <summary>
    /// The default of 12 semitones is one octave up.
    /// </summary>
    private readonly NumericUpDown _offset = new() { Minimum = -24, Maximum = 24, Increment = 1, Value = 12, FormatString = "0" };

    public AddLayerDialog(Track leader) : base("Add Layer")
    {
        _name = new TextBox { Text = leader.Name + " layer" };
        SetBody(Label($"Doubles {leader.Name}, shifted by semitones"), _offset, Label("Name"), _name);
    }

    protected override AddLayerResult? BuildResult() =>
        new(string.IsNullOrWhiteSpace(_name.Text) ? "Layer" : _name.Text.Trim(), (int)(_offset.Value ?? 0));
}
