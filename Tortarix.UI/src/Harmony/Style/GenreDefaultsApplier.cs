/*
 * Applies a genre profile's defaults to the open project in a fixed order: tempo, then key, then
 * arrangement, then instrument tracks. WireGenreService registers two things with the genre
 * service. One is a check that lets defaults be offered only for an almost empty project, and the
 * other is the Apply method.
 */
using Tortarix.Genre.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Harmony.Style;

/// <summary>
/// Applies genre defaults (tempo + key + arrangement + instrument tracks) to the project.
/// </summary>
internal sealed class GenreDefaultsApplier
{
    private readonly CompositionService _compositionService;
    private readonly GenreProjectSetup _genreSetup;
    private readonly InstrumentTrackLoader _instrumentLoader;
    private readonly ProjectService _projectService;

    public GenreDefaultsApplier(
        ProjectService projectService,
        CompositionService compositionService,
        GenreProjectSetup genreSetup,
        InstrumentTrackLoader instrumentLoader)
    {
        _projectService = projectService;
        _compositionService = compositionService;
        _genreSetup = genreSetup;
        _instrumentLoader = instrumentLoader;
    }

    public async System.Threading.Tasks.Task Apply(GenreProfile profile)
    {
        var tempo = (profile.TempoRange.min + profile.TempoRange.max) / 2;
        // The tempo is the midpoint of the profile's tempo range. For example, a range of 90 to
        // 110 sets 100 BPM.
        _projectService.SetBpm(tempo);

        // The candidate keys are given in KeyEntry.All order, so the returned index can be used
        // directly on KeyEntry.All. A negative result leaves the current key unchanged.
        var keyIndex = _genreSetup.SuggestKeyIndex(profile, KeyEntry.All.Select(k => k.Key).ToArray());
        if (keyIndex >= 0)
            _compositionService.ChangeKey(KeyEntry.All[keyIndex].Key);

        var arrangement = _genreSetup.BuildArrangement(profile);
        if (arrangement is not null) _projectService.ReplaceArrangement(arrangement);

        // Instrument tracks are added last and awaited, so the task returned by Apply completes
        // only after they have loaded.
        await _instrumentLoader.AddInstrumentTracksAsync(profile);
    }

    public void WireGenreService(GenreService genreService)
    {
        // The first callback ignores the profile. It allows applying only while the project has at
        // most one track and none of its tracks has an instrument id, including when there are no
        // tracks at all.
        genreService.SetApplyCallbacks(
            _ => _projectService.Project.Tracks.Count <= 1 &&
                 _projectService.Project.Tracks.All(t => string.IsNullOrEmpty(t.InstrumentId)),
            p => Apply(p));
    }
}
