using System.Text.Json.Serialization;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Serialization;
using Tortarix.Core.Serialization;
using Tortarix.Projects.Serialization.TrackSections.Data;

namespace Tortarix.Projects.Serialization.TrackSections;

/// <summary>
/// A section of track data.
/// </summary>
internal sealed record TrackSectionDto
{
    /// <summary>
    /// Data/instrument for this section.
    /// </summary>
    [JsonConverter(typeof(InstrumentSectionDataConverter))]
    public required InstrumentSectionData Data
    {
        get;
        // Set only through the object initializer or deserialization, so a loaded section cannot
        // change afterwards; required means JSON without this member fails to load.
        init;
    }

    /// <summary>
    /// The tick that the track section starts at.
    /// </summary>
    [JsonConverter(typeof(CoreTimeConversionConverter<MusicalTimeSpan, long>))]
    public required long StartTick
    {
        get;
        // Stored as raw ticks while the converter exchanges it with the musical-time form used in
        // the file.
        init;
    }

    /// <summary>
    /// For pattern sections, the default articulation to remember.
    /// </summary>
    public string? DefaultArticulation
    {
        get;
        init;
    } = null;

    /// <summary>
    /// For note sections, forces pattern length, in ticks. Otherwise, this value will
    /// be ignored.
    /// </summary>
    public long? ClipLengthTicks
    {
        get;
        // Null means no forced length; a value here has no effect on sections other than note
        // sections.
        init;
    } = null;
}
