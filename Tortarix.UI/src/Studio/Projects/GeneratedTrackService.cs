using Tortarix.Core;
using Tortarix.Projects;

namespace Tortarix.UI.Studio.Projects;

/// <summary>Recomputes the generated tracks of a master track whenever the master's content changes.</summary>
internal sealed class GeneratedTrackService
{
    public GeneratedTrackService(ProjectService projectService, IMessageBus bus)
    {
        bus.Subscribe<TrackContentChangedMessage>(msg =>
        {
            foreach (var generated in projectService.GeneratedTracksMasteredTo(msg.Track.Id).ToList())
                projectService.RecomputeGeneratedTrack(generated);
        });
    }
}
