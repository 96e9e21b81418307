/*
 * Turns note events into plucked-string MIDI notes by grouping near-simultaneous notes into
 * chords, giving each note its own string, and strumming the chord across those strings. Apply
 * groups the notes first, and AssignToStrings then places each chord using FindBestString and
 * EnforceFretSpan. Two arrays indexed by string carry the last note and end tick on each string
 * from one chord to the next. The strum direction also persists across chords, so a re-attacked
 * string is cut off and alternate strumming works.
 */
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Articulation;

/// <summary>
/// Applies guitar-specific performance features for any plucked-string instrument:
/// strumming, palm muting, string assignment, and legato.
/// Works with any tuning — pass a custom <see cref="GuitarTuning"/> for banjo, mandolin, etc.
/// </summary>
public sealed class GuitarProfile : IArticulationProfile
{
    private readonly GuitarProfileOptions _options;
    private readonly GuitarTuning _tuning;

    /// <summary>
    /// Null arguments fall back to the standard tuning and to default options.
    /// </summary>
    public GuitarProfile(GuitarProfileOptions? options = null, GuitarTuning? tuning = null)
    {
        _tuning = tuning ?? GuitarTuning.Standard;
        _options = options ?? new GuitarProfileOptions();
    }

    public IReadOnlyList<MidiEvent> Apply(IReadOnlyList<NoteEvent> events)
    {
        if (events.Count == 0)
            return [];

        var result = new List<MidiEvent>();
        // Grouping always comes first, because strum fan-out, velocity taper and direction only
        // apply within a group.
        var grouped = GroupSimultaneousNotes(events);

        // Track which strings are active and when they end (for legato)
        bool strumDown = _options.StrumDown;
        // These arrays persist across every chord in the loop, so a note on a string can end the
        // note left sounding there by an earlier chord.
        var activeStrings = new int?[_tuning.StringCount]; // midi note on each string
        var activeEndTicks = new long[_tuning.StringCount];

        foreach (var chord in grouped)
        {
            // Notes that no free string can reach are dropped here, and so are notes removed for
            // fret span. A chord left empty emits nothing and does not flip the strum direction.
            var assignments = AssignToStrings(chord);
            if (assignments.Count == 0)
                continue;

            var ordered = strumDown
                ? assignments.OrderBy(a => a.StringIndex).ToList()
                : assignments.OrderByDescending(a => a.StringIndex).ToList();

            for (int i = 0; i < ordered.Count; i++)
            {
                var (stringIdx, note, velocity, chordStartTick, chordDuration, articulation) = ordered[i];

                // Each later string starts one fan-out step after the previous one; with a fan-out
                // of 10 ticks, a three-note chord starts at offsets 0, 10 and 20.
                long fanOffset = assignments.Count > 1 ? i * _options.StrumFanOutTicks : 0;
                long noteTick = chordStartTick + fanOffset;
                // Velocity drops by the taper for each later string but never below 0.05; for
                // example, 0.8 with a taper of 0.1 gives 0.6 on the third string.
                float noteVelocity = MathF.Max(0.05f, velocity - i * _options.StrumVelocityTaper);
                long noteDuration = chordDuration;

                // Palm mute shortens the note
                if (_options.PalmMuteFactor is float pm)
                {
                    // The duration is scaled but kept at least 1 tick. The velocity scaling
                    // happens after the 0.05 floor, so it can go below that floor.
                    noteDuration = Math.Max(1L, (long)(chordDuration * pm));
                    noteVelocity *= _options.PalmMuteVelocityScale;
                }

                long endTick = noteTick + noteDuration;

                // Legato: if same string already sounding, end it before starting new note
                if (activeStrings[stringIdx] is int prevNote)
                {
                    // A NoteOff is written one tick before the new attack only if the previous
                    // note on this string would still be sounding.
                    if (activeEndTicks[stringIdx] > noteTick)
                    {
                        // Short gap to let the string "re-attack" the pluck
                        result.Add(new MidiEvent.NoteOff(noteTick - 1, prevNote));
                    }
                    // else it ended naturally already
                }

                result.Add(new MidiEvent.Note(noteTick, note, noteVelocity, noteDuration, articulation.GetValueOrDefault()));

                activeStrings[stringIdx] = note;
                activeEndTicks[stringIdx] = endTick;
            }

            // Alternate strum direction for consecutive chord groups
            if (_options.AlternateStrum && assignments.Count > 1)
            {
                strumDown = !strumDown;
            }
        }

        return result;
    }

    private List<StringAssignment> AssignToStrings(List<NoteEvent> chord)
    {
        var assigned = new List<StringAssignment>();
        var usedStrings = new bool[_tuning.StringCount];

        // Notes are placed from lowest pitch up, so lower notes claim strings first.
        foreach (var note in chord.OrderBy(n => n.MidiNote))
        {
            int bestString = FindBestString(note.MidiNote, usedStrings);
            if (bestString >= 0)
            {
                usedStrings[bestString] = true;
                // Every note in the chord takes the first grouped note's start tick, so the strum
                // offsets are measured from one shared point.
                assigned.Add(new StringAssignment(
                    StringIndex: bestString,
                    MidiNote: note.MidiNote,
                    Velocity: note.Velocity,
                    StartTick: chord[0].StartTick,
                    DurationTicks: note.DurationTicks,
                    note.Articulation));
            }
        }

        // Enforce max fret span
        if (assigned.Count > 1)
        {
            EnforceFretSpan(assigned);
        }

        return assigned;
    }

    private void EnforceFretSpan(List<StringAssignment> assignments)
    {
        var frets = assignments.Select(a => a.MidiNote - _tuning.OpenStrings[a.StringIndex]).ToList();
        // Open strings (fret 0) are left out of the minimum and never removed; for frets 0, 3 and
        // 9 with a span of 4, the minimum is 3 and fret 9 is dropped.
        int minFret = frets.Where(f => f > 0).DefaultIfEmpty(0).Min();
        int maxFret = frets.Max();

        if (maxFret - minFret <= _options.MaxFretSpan)
            return;

        // Remove notes that exceed the span from the highest fret end
        assignments.RemoveAll(a =>
        {
            int fret = a.MidiNote - _tuning.OpenStrings[a.StringIndex];
            return fret > 0 && (fret - minFret) > _options.MaxFretSpan;
        });
    }

    private int FindBestString(int midiNote, bool[] usedStrings)
    {
        int bestString = -1;
        int bestFretDist = int.MaxValue;

        for (int s = 0; s < _tuning.StringCount; s++)
        {
            if (usedStrings[s])
                continue;

            int fret = midiNote - _tuning.OpenStrings[s];
            // The string needing the lowest fret wins, and on a tie the lower string index is kept
            // because the comparison is strict.
            if (fret >= 0 && fret <= _tuning.MaxFret && fret < bestFretDist)
            {
                bestFretDist = fret;
                bestString = s;
            }
        }

        return bestString;
    }

    private static List<List<NoteEvent>> GroupSimultaneousNotes(IReadOnlyList<NoteEvent> events)
    {
        var sorted = events.OrderBy(e => e.StartTick).ToList();
        var groups = new List<List<NoteEvent>>();
        // The early return in Apply for an empty list keeps sorted[0] valid.
        var current = new List<NoteEvent> { sorted[0] };

        for (int i = 1; i < sorted.Count; i++)
        {
            // Distance is measured from the group's first note, so notes starting at 0, 1 and 2
            // share a group, while a note at 3 starts a new one.
            if (sorted[i].StartTick - current[0].StartTick <= 2) // within 2 ticks = same chord
            {
                current.Add(sorted[i]);
            }
            else
            {
                groups.Add(current);
                current = [sorted[i]];
            }
        }

        groups.Add(current);
        return groups;
    }

    private readonly record struct StringAssignment(
        int StringIndex,
        int MidiNote,
        float Velocity,
        long StartTick,
        long DurationTicks,
        Midi.Articulation? Articulation = null);
}
