/*
 * Contract that ties a section pattern type to its data type under a discriminator and converts
 * between the two.
 */
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects.Serialization;

internal interface ISectionSerializer
{
    string Discriminator { get; }
    Type PatternType { get; }
    Type DataType { get; }
    InstrumentSectionData Serialize(ITrackPattern pattern);
    ITrackPattern Deserialize(InstrumentSectionData data);
}
