using Avalonia.Controls;
using Avalonia.Interactivity;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Studio.Startup;

namespace Tortarix.UI.Studio.Projects;

/// <summary>The "New…" menu: the new-project panel in a modal window, then the caller's apply step.</summary>
internal sealed class NewProjectController
{
    private readonly Action<NewProjectResult> _apply;
    private readonly GenreEntry[] _genres;
    private readonly KeyEntry[] _keys;
    private readonly Window _owner;
    private readonly ProjectService _projectService;

    public NewProjectController(Window owner, GenreEntry[] genres, KeyEntry[] keys,
        ProjectService projectService, Action<NewProjectResult> apply)
    {
        _owner = owner;
        _genres = genres;
        _keys = keys;
        _projectService = projectService;
        _apply = apply;
    }

    public void OnNewProject(object? sender, RoutedEventArgs e)
    {
        var project = _projectService.Project;
        // The panel starts in the saved arrangement mode, as the startup dialog does, and from the
        // open project's tempo and key.
        var panel = new NewProjectPanel { Mode = UserSettingsStore.Load().ArrangementMode };
        panel.Initialize(_genres, _keys, (int)Math.Round(project.Bpm), project.Key);
        var window = new Window
        {
            Title = "New Project",
            Width = 640,
            Height = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = KiwiBackgrounds.SkinTile,
            Content = KiwiBackgrounds.StudioDialogChrome(panel),
        };
        panel.ProjectCreated += result =>
        {
            window.Close();
            _apply(result);
        };
        window.ShowDialog(_owner);
    }
}
