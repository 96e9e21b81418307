using Tortarix.Audio;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Genre.Model;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Library.Samples;

namespace Tortarix.UI.Studio.Projects;

/// <summary>
/// Gives a project's tracks the instruments its genre asks for: matches them through
/// <see cref="GenreProjectSetup"/> and loads them onto the tracks.
/// </summary>
internal sealed class InstrumentTrackLoader
{
    private readonly GenreProjectSetup _genreSetup;
    private readonly IInstrumentLibrary _library;
    private readonly IInstrumentLoader _loader;
    private readonly InstrumentMatcher _matcher;
    private readonly ProjectService _projectService;

    public InstrumentTrackLoader(
        ProjectService projectService,
        GenreProjectSetup genreSetup,
        InstrumentMatcher matcher,
        IInstrumentLibrary library,
        IInstrumentLoader loader)
    {
        _projectService = projectService;
        _genreSetup = genreSetup;
        _matcher = matcher;
        _library = library;
        _loader = loader;
    }

    /// <summary>When set, instruments load through the SFZ browser, which also reports the assignment.</summary>
    public SfzBrowserController? SfzBrowser { get; set; }

    /// <summary>Loads a matching instrument onto each track of the project that has none.</summary>
    public async Task LoadInstrumentsAsync(GenreProfile profile)
    {
        foreach (var (track, id) in _genreSetup.MatchInstrumentsForTracks(profile, _projectService.Project.Tracks))
            await LoadAsync(track, id);
    }

    /// <summary>A project without a genre gets a piano on its melodic tracks that have no instrument.</summary>
    public void AssignDefaultInstrumentIfNeeded()
    {
        var tracks = _projectService.Project.Tracks
            .Where(t => t.InstrumentId is null && t.Type == TrackType.Melodic)
            .ToList();
        if (tracks.Count == 0) return;
        var id = _matcher.FindBestMatch(GeneralMidiFamily.Piano, "piano");
        if (id is null) return;
        foreach (var track in tracks)
            _ = LoadAsync(track, id);
    }

    /// <summary>
    /// Adds one track per signature instrument of the genre, then one per remaining family of its
    /// typical instruments, each with its matched instrument loaded.
    /// </summary>
    public async Task AddInstrumentTracksAsync(GenreProfile profile)
    {
        var signature = _genreSetup.MatchSignatureInstruments(profile);
        var typical = _genreSetup.MatchTypicalInstruments(profile, [.. signature.Select(s => s.MatchedId)]);
        foreach (var (name, family, gmProgram, id) in signature.Concat(typical))
        {
            var track = _projectService.AddTrack(name, GenreProjectSetup.TrackTypeFromFamily(family, gmProgram));
            await LoadAsync(track, id);
        }
    }

    private Task LoadAsync(Track track, string instrumentId)
    {
        if (SfzBrowser is not null)
            return SfzBrowser.LoadToTrackAsync(track, instrumentId);

        var info = _library.GetAll().FirstOrDefault(i => i.Id == instrumentId);
        if (info is null) return Task.CompletedTask;
        _loader.Load(track, info);
        _projectService.NotifyInstrumentAssigned(track);
        return Task.CompletedTask;
    }
}
