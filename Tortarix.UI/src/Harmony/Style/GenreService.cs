using Tortarix.Core;
using Tortarix.Genre;
using Tortarix.Genre.Model;
using Tortarix.Projects;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Harmony.Style;

/// <summary>
/// The open project's genre: which one is active, the list the settings offer, and switching it.
/// Every switch and every project load is announced with <see cref="GenreChangedMessage"/>.
/// </summary>
public sealed class GenreService
{
    private readonly IMessageBus _bus;
    private readonly GenreProfileLibrary _library;
    private readonly ProjectService _projectService;
    private Func<GenreProfile, Task>? _apply;
    private Func<GenreProfile, bool>? _shouldOffer;

    public GenreService(GenreProfileLibrary library, ProjectService projectService, IMessageBus bus)
    {
        _library = library;
        _projectService = projectService;
        _bus = bus;
        // A loaded project brings its own genre; listeners learn of it like of a switch.
        bus.Subscribe<ProjectLoadedMessage>(msg => bus.Publish(new GenreChangedMessage(msg.Project?.Genre)));
    }

    public GenreProfile? ActiveGenre => _projectService.Project?.Genre;

    /// <summary>The genres in the library, then "No Genre", in the order of <see cref="GenreEntry.FromLibrary"/>.</summary>
    public string[] GenreNames => [.. GenreEntry.FromLibrary(_library).Select(e => e.Name)];

    /// <summary>The index of the active genre in <see cref="GenreNames"/>; the last index when there is none.</summary>
    public int ActiveGenreIndex
    {
        get
        {
            var index = ActiveGenre is { } genre ? _library.All.IndexOf(genre) : -1;
            return index >= 0 ? index : _library.All.Length;
        }
    }

    /// <summary>
    /// <paramref name="shouldOffer"/> decides whether a newly chosen genre's defaults (tempo, key,
    /// arrangement, tracks) are applied to the project; <paramref name="apply"/> applies them.
    /// </summary>
    public void SetApplyCallbacks(Func<GenreProfile, bool> shouldOffer, Func<GenreProfile, Task> apply)
    {
        _shouldOffer = shouldOffer;
        _apply = apply;
    }

    /// <summary>Makes the genre at <paramref name="index"/> of <see cref="GenreNames"/> the project's genre.</summary>
    public void SetGenre(int index)
    {
        var profile = index >= 0 && index < _library.All.Length ? _library.All[index] : null;
        _projectService.Project.Genre = profile;
        _bus.Publish(new GenreChangedMessage(profile));
        // The genre is picked in the settings dialog, which has closed by now, so the defaults are
        // applied directly rather than offered in a popover.
        if (profile is not null && _shouldOffer?.Invoke(profile) == true)
            _ = _apply!(profile);
    }
}
