using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Layout;
using Tortarix.UI.Core.Controls;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// The AUTO trigger row of the active melodic editor's header: LOCK ON keeps the generators on
/// one seed, so a regenerated idea starts from the same place (the generator panel's
/// <see cref="GeneratorPanelViewModel.LockSeed"/>). The row moves into each editor the host
/// activates, through its <see cref="MelodicEditorBase.AutoControlsHost"/> slot.
/// </summary>
internal sealed class LockOnClickController
{
    private readonly KiwiIconToggle _lockOn;
    private GeneratorPanelViewModel? _generator;
    private MelodicEditorBase? _editor;

    public LockOnClickController()
    {
        _lockOn = new KiwiIconToggle { Icon = "LOCK ON", VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(_lockOn, "Lock the seed: the next generations start from the same idea");
        _lockOn.Toggled += on =>
        {
            if (!_lockOn.SuppressEvents && _generator is not null) _generator.LockSeed = on;
        };
        AutoControls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { _lockOn } };
    }

    public Control AutoControls { get; }

    /// <summary>Ties LOCK ON to the generator panel whose seed it locks.</summary>
    public void Attach(GeneratorPanelViewModel generator)
    {
        _generator = generator;
        generator.PropertyChanged += OnGeneratorChanged;
        Sync();
    }

    /// <summary>Moves the row into the editor's header; null (no melodic editor) takes it out.</summary>
    public void OnEditorActivated(MelodicEditorBase? editor)
    {
        if (ReferenceEquals(editor, _editor)) return;
        if (_editor?.AutoControlsHost is { } previous && ReferenceEquals(previous.Content, AutoControls))
            previous.Content = null;
        _editor = editor;
        if (editor?.AutoControlsHost is { } host) host.Content = AutoControls;
    }

    private void OnGeneratorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GeneratorPanelViewModel.LockSeed)) Sync();
    }

    private void Sync()
    {
        _lockOn.SuppressEvents = true;
        _lockOn.IsChecked = _generator?.LockSeed == true;
        _lockOn.SuppressEvents = false;
    }
}
