using Tortarix.Projects;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Core.Services;

/// <summary>
/// The ghost notes an editor shows behind a track's own notes in a section: the notes another
/// track plays there (<see cref="Track.GhostNoteSourceTrackId"/>, call and response), or else the
/// tones of the section's chords voiced at the track's octave. Ticks are section-relative.
/// </summary>
public sealed class GhostNoteService
{
    public IReadOnlyList<NoteEvent> Compute(Project project, Track? track, SectionRegion? section)
    {
        if (track is null || section is null) return [];
        long start = project.SectionStartTick(section);
        long end = start + section.LengthTicks;

        if (track.GhostNoteSourceTrackId is { } sourceId)
        {
            var source = project.Tracks.FirstOrDefault(t => t.Id == sourceId);
            if (source?.GetPlacementAt(start) is not { Pattern: Pattern pattern } placement) return [];
            // The pattern's ticks count from its placement, which may start before the section.
            long offset = placement.StartTick - start;
            return pattern.Events.Select(n => n with { StartTick = n.StartTick + offset })
                .Where(n => n.StartTick >= 0 && n.StartTick < section.LengthTicks).ToList();
        }

        var notes = new List<NoteEvent>();
        foreach (var slot in project.Chords.SlotsInRange(start, end))
        {
            long from = Math.Max(slot.StartTick, start);
            long to = Math.Min(slot.EndTick, end);
            foreach (var note in slot.Chord.Voicing(track.Octave))
                notes.Add(new NoteEvent(note, from - start, to - from));
        }
        return notes;
    }
}
