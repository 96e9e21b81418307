/*
 * Contract that ties a track config type to its DTO type under a discriminator and converts
 * between the two.
 */
using Tortarix.Projects.Serialization.Instruments;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects.Serialization;

internal interface ITrackConfigSerializer
{
    string Discriminator { get; }
    Type ConfigType { get; }
    Type DtoType { get; }

    TrackConfigDto Serialize(ITrackConfig config);
    ITrackConfig Deserialize(TrackConfigDto dto);
}
