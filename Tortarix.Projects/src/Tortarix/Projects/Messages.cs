using System.Collections.Generic;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects;

#region Generic

/// <summary>
/// When an instrument has been assigned to a track.
/// </summary>
/// <param name="Track">Instance of the track representing an instrument assignment change</param>
public readonly record struct InstrumentAssignedMessage(Track? Track);

/// <summary>
/// When a track has been modified.
/// </summary>
/// <param name="Track">Instance of the track that was modified</param>
/// <param name="Section">The section for which the track was modified</param>
/// <param name="Context">Editing context for where the modification occurred</param>
public readonly record struct TrackChangedMessage(Track Track, SectionRegion? Section, EditorContext Context);

/// <summary>
/// When a section has been modified.
/// </summary>
/// <param name="Section">Instance of the section that was changed</param>
/// <param name="Track">The track for which the section was changed</param>
/// <param name="Context">Editor context for where the modification occurred</param>
public readonly record struct SectionChangedMessage(SectionRegion Section, Track? Track, EditorContext Context);

/// <summary>
/// Signal that a change occurred in how many sections are present in the current project.
/// </summary>
public readonly record struct SectionListChangedMessage;

/// <summary>
/// Signal that a change occurred in how many tracks are present in the current project.
/// </summary>
public readonly record struct TrackListChangedMessage;

/// <summary>
/// Signal that a track content has changed due to a modification in notes.
/// </summary>
/// <param name="Track">Track which has been changed in its content (notes) data</param>
public readonly record struct TrackContentChangedMessage(Track Track);

/// <summary>
/// Signal that a ghost notes data has been changed.
/// </summary>
/// <param name="GhostNotes">List of events representative of ghost note data</param>
public readonly record struct GhostNotesChangedMessage(IReadOnlyList<NoteEvent> GhostNotes);

/// <summary>
/// Signal that the current project's Bpm (tempo) has been changed.
/// </summary>
/// <param name="Bpm">The new tempo of the current project</param>
public readonly record struct BpmChangedMessage(double Bpm);

/// <summary>
/// Signal that a track's solo state has been changed.
/// </summary>
/// <param name="Track">Instance of the track modified</param>
/// <param name="Solo">If track is soloed during playback</param>
public readonly record struct TrackSoloChangedMessage(Track Track, bool Solo);

/// <summary>
/// Signal track volume has been changed
/// </summary>
/// <param name="Track">Instance of the track modified</param>
/// <param name="Volume">The modified volume setting for the track</param>
public readonly record struct TrackVolumeChangedMessage(Track Track, float Volume);

/// <summary>
/// Signal track pan has been changed
/// </summary>
/// <param name="Track">Instance of the track modified</param>
/// <param name="Pan">The modified pan setting for the track</param>
public readonly record struct TrackPanChangedMessage(Track Track, float Pan);

#endregion
