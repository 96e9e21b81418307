using Tortarix.Audio;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Studio.Projects;

/// <summary>Brings up the instrument each track of a loaded project names, with its saved state.</summary>
internal sealed class InstrumentActivationService
{
    private readonly IInstrumentLibrary _library;
    private readonly IInstrumentLoader _loader;
    private readonly InstrumentTrackLoader _trackLoader;
    private readonly ProjectService _projectService;

    public InstrumentActivationService(ProjectService projectService, IInstrumentLibrary library,
        IInstrumentLoader loader, InstrumentTrackLoader trackLoader)
    {
        _projectService = projectService;
        _library = library;
        _loader = loader;
        _trackLoader = trackLoader;
    }

    /// <summary>Runs on every project load.</summary>
    public Task OnProjectLoadedAsync()
    {
        foreach (var track in _projectService.Project.Tracks.ToList())
            Activate(track);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The start-up project loads before anything listens for loads, so it is activated here. A
    /// project that names no instrument at all (one just made at start-up) gets its genre's
    /// instruments, or a default one, as a project made from the menu does.
    /// </summary>
    public async Task AssignStartupInstrumentsAsync()
    {
        await OnProjectLoadedAsync();
        var project = _projectService.Project;
        if (project.Tracks.Any(t => !string.IsNullOrEmpty(t.InstrumentId)))
            return;
        if (project.Genre is { } genre)
            await _trackLoader.LoadInstrumentsAsync(genre);
        else
            _trackLoader.AssignDefaultInstrumentIfNeeded();
    }

    private void Activate(Track track)
    {
        _loader.Activate(track, _library);
        if (track.NativeTrackId > 0 && track.PluginState is { Length: > 0 } state)
            _loader.RestorePluginState(track, state);
    }
}
