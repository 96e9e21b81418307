using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Harmony.Style;

namespace Tortarix.UI.Song.Arrangement;

/// <summary>
/// The arrangement tab: the section grid or the free-form timeline, as the arrangement mode says,
/// under a toolbar with the structure button and the active genre. Both views' requests come out
/// of the host's events whichever is shown.
/// </summary>
internal sealed class ArrangementHost : UserControl
{
    private readonly ArrangementGrid _grid;
    private readonly FreeFormArrangementGrid _freeForm;
    private readonly ArrangementModeService _mode;
    private readonly ContentControl _view = new();
    private readonly TextBlock _genreLabel;
    private GenreService? _genreService;

    public ArrangementHost(ArrangementGrid grid, FreeFormArrangementGrid freeForm, ArrangementModeService mode)
    {
        _grid = grid;
        _freeForm = freeForm;
        _mode = mode;

        var structureButton = new Button { Content = "Structure…", FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(structureButton, "Add, move, rename and resize the song's sections");
        structureButton.Click += (_, _) => StructureButtonClicked?.Invoke();
        StructureButton = structureButton;

        _genreLabel = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
        };

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(8, 4) };
        toolbar.Children.Add(structureButton);
        toolbar.Children.Add(_genreLabel);
        var dock = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        dock.Children.Add(toolbar);
        dock.Children.Add(_view);
        Content = dock;

        grid.AddTrackRequested += () => AddTrackRequested?.Invoke();
        grid.OpenEditorRequested += (section, track) => OpenEditorRequested?.Invoke(section, track);
        grid.CopyToAllRequested += (track, section) => CopyToAllRequested?.Invoke(track, section);
        freeForm.AddTrackRequested += () => AddTrackRequested?.Invoke();
        freeForm.OpenClipRequested += (track, placement) => OpenClipRequested?.Invoke(track, placement);

        // The genre can change while the tab is hidden; showing the tab reads it again.
        AttachedToVisualTree += (_, _) => UpdateGenreLabel();
        mode.ModeChanged += _ => ShowMode();
        ShowMode();
    }

    public event Action? AddTrackRequested;
    public event Action<SectionRegion, Track>? OpenEditorRequested;
    public event Action<Track, PatternPlacement>? OpenClipRequested;
    public event Action? StructureButtonClicked;
    public event Action<Track, SectionRegion>? CopyToAllRequested;

    /// <summary>Where the section structure flyout opens.</summary>
    public Control StructureButton { get; }

    /// <summary>The view the mode selects.</summary>
    internal Control ActiveView => (Control)_view.Content!;

    public GenreService GenreService
    {
        set
        {
            _genreService = value;
            UpdateGenreLabel();
        }
    }

    /// <summary>Follows genre switches and the genre each loaded project brings.</summary>
    public void Connect(IMessageBus bus) => bus.Subscribe<GenreChangedMessage>(_ => UpdateGenreLabel());

    public void InvalidateSurface()
    {
        _grid.Invalidate();
        _freeForm.Invalidate();
        UpdateGenreLabel();
    }

    private void ShowMode() => _view.Content = _mode.Mode == ArrangementMode.FreeForm ? _freeForm : _grid;

    private void UpdateGenreLabel() =>
        _genreLabel.Text = _genreService?.ActiveGenre is { } genre ? $"Genre: {genre.Name}" : "";
}
