using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>
/// Splits single drum pieces of a kit track out to channels of their own and merges them back,
/// over the project's drum-piece channels.
/// </summary>
public sealed class DrumPieceService(ProjectService projects)
{
    public bool IsSeparated(Track kit, DrumVoiceRole role) => FindChannel(kit, role) is not null;

    /// <summary>The channel the role was split out to, or null while it plays on the kit.</summary>
    public Track? FindChannel(Track kit, DrumVoiceRole role) =>
        projects.DrumPieceChannelsFor(kit)
            .FirstOrDefault(t => t.Derivation is DrumPieceDerivation d && d.Role == role);

    public Track Separate(Track kit, DrumVoiceRole role, string name) =>
        projects.AddDrumPieceChannel(kit, role, name);

    /// <summary>Drops the piece's channel, so the role plays on its kit again.</summary>
    public void Merge(Track piece) => projects.RemoveTrack(piece);
}
