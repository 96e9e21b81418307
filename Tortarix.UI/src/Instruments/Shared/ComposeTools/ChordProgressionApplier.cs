/*
 * Turns a chord progression into timed note events. Build resolves the progression for the key and
 * walks the chords from startTick, clipping each one to endTickExclusive. It voices each chord
 * through MelodyReceiverHelper and hands the voicing to the expander for the chosen style, which
 * appends to one shared list. After all chords are placed, the genre's swing ratio and then its
 * humanize amount shift start ticks in place. Velocity is fixed at 0.8 except in the groove style,
 * which takes it from a 16-step amplitude template.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Tortarix.Genre.Model;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Catalog.Patterns;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Instruments.Piano;

namespace Tortarix.UI.Instruments.Shared.ComposeTools;

/// <summary>
/// Calculation helper: resolves and voices a chord progression over
/// a span and expands each chord into notes according to <see cref="ChordRhythmStyle"/>.
/// </summary>
internal static class ChordProgressionApplier
{
    /// <summary>
    /// Grid size for groove templates; a template of any other length is replaced by the default
    /// pattern.
    /// </summary>
    private const int StepsPerBar = 16;

    /// <summary>
    /// Builds a note list for a progression span. Each chord is sustained for its full
    /// duration; the style controls how its notes are articulated within that span.
    /// </summary>
    public static List<NoteEvent> Build(
        ChordProgressionDefinition progression,
        Tortarix.Theory.Scales.MusicalKey key,
        ChordRhythmStyle style,
        long startTick,
        long endTickExclusive,
        int defaultOctave,
        Pattern pattern,
        GenreProfile? genre)
    {
        var chords = ChordProgressionResolver.Resolve(progression, key);
        var notes = new List<NoteEvent>();
        // t advances by each chord's full duration, not its clipped span, so every chord keeps its
        // nominal position; once t reaches the end, the remaining chords are dropped.
        var t = startTick;
        foreach (var (chord, duration) in chords)
        {
            if (t >= endTickExclusive)
            {
                break;
            }

            // Clips the chord that crosses the end: a duration of 1920 with 960 ticks left gives a
            // span of 960.
            var span = Math.Min(duration, endTickExclusive - t);
            var voicing = MelodyReceiverHelper.VoiceLeadChord(chord, t, pattern, defaultOctave);

            // A style value outside these cases adds no notes for that chord, though t still
            // advances.
            switch (style)
            {
                case ChordRhythmStyle.Block:
                    AddBlock(notes, voicing, t, span);
                    break;
                case ChordRhythmStyle.Strum:
                    AddStrum(notes, voicing, t, span);
                    break;
                case ChordRhythmStyle.Arpeggio:
                    AddArpeggio(notes, voicing, t, span);
                    break;
                case ChordRhythmStyle.GenreGroove:
                    AddGenreGroove(notes, voicing, t, span, genre);
                    break;
                case ChordRhythmStyle.OrganComping:
#pragma warning disable CS0618
                    AddBlock(notes, voicing, t, span); // Falls back to Block
#pragma warning restore CS0618
                    break;
            }

            t += duration;
        }

        ApplySwing(notes, genre?.SwingRatio);
        ApplyHumanize(notes, genre?.Humanize);
        return notes;
    }

    private static void AddBlock(List<NoteEvent> notes, IReadOnlyList<Note> voicing,
        long startTick, long durationTicks)
    {
        foreach (var note in voicing)
        {
            notes.Add(new NoteEvent(note, startTick, durationTicks, 0.8f));
        }
    }

    private static void AddStrum(List<NoteEvent> notes, IReadOnlyList<Note> voicing,
        long startTick, long durationTicks)
    {
        // One strum per whole beat, with at least one, and the beats are widened to fill the span:
        // a span of 2.5 beats gives two strums of 1.25 beats each.
        var beats = Math.Max(1, durationTicks / SequencerClock.TicksPerBeat);
        var stepTicks = durationTicks / beats;
        for (var b = 0; b < beats; b++)
        {
            var beatStart = startTick + b * stepTicks;
            var beatSpan = Math.Min(stepTicks, startTick + durationTicks - beatStart);
            foreach (var note in voicing)
            {
                notes.Add(new NoteEvent(note, beatStart, beatSpan, 0.8f));
            }
        }
    }

    private static void AddArpeggio(List<NoteEvent> notes, IReadOnlyList<Note> voicing,
        long startTick, long durationTicks)
    {
        if (voicing.Count == 0)
        {
            return;
        }

        // Each arpeggio note lasts a fixed 240 ticks, and there is at least one note, so a span
        // shorter than 240 ticks still sounds one note.
        var subdivision = 240L;
        var noteCount = (int)Math.Max(1, durationTicks / subdivision);
        for (var i = 0; i < noteCount; i++)
        {
            var idx = i % voicing.Count;
            // The index bounces up and down the voicing. The cycle is 2n−2 (minimum 2), and
            // positions past the top fold back, so three notes give indices 0,1,2,1,0,1,… With a
            // single note the cycle is 2, position 1 folds to 1, and the clamp below pulls it back
            // to 0.
            var cycle = Math.Max(2, (voicing.Count * 2) - 2);
            var pos = i % cycle;
            if (pos >= voicing.Count)
            {
                pos = cycle - pos;
            }

            idx = Math.Clamp(pos, 0, voicing.Count - 1);

            var noteStart = startTick + i * subdivision;
            // Trims the last note so it ends at the span end.
            var noteSpan = Math.Min(subdivision, startTick + durationTicks - noteStart);
            notes.Add(new NoteEvent(voicing[idx], noteStart, noteSpan, 0.8f));
        }
    }

    /// <summary>
    /// Ticks in one step of the 16-step bar grid.
    /// </summary>
    private static readonly long TicksPerStep = SequencerClock.TicksPerBar / StepsPerBar;

    private static void AddGenreGroove(List<NoteEvent> notes, IReadOnlyList<Note> voicing,
        long startTick, long durationTicks, GenreProfile? genre)
    {
        // Only the genre's first groove template is used; with no genre or no templates, the
        // default pattern applies.
        var steps = genre?.GrooveTemplates is { Length: > 0 } templates ? templates[0].Steps : DefaultSteps();
        if (steps.Length != StepsPerBar)
        {
            steps = DefaultSteps();
        }

        // The step grid restarts at each chord's start tick and wraps every 16 steps, so a chord
        // longer than a bar replays the template.
        var stepCount = (int)Math.Max(1, durationTicks / TicksPerStep);
        for (var s = 0; s < stepCount; s++)
        {
            var stepIdx = s % StepsPerBar;
            var amplitude = steps[stepIdx];
            // A zero or negative amplitude is a rest; positive amplitudes become velocities
            // clamped to at least 0.05.
            if (amplitude <= 0f)
            {
                continue;
            }

            var stepStart = startTick + s * TicksPerStep;
            var stepSpan = Math.Min(TicksPerStep, startTick + durationTicks - stepStart);
            var vel = Math.Clamp(amplitude, 0.05f, 1f);
            foreach (var note in voicing)
            {
                notes.Add(new NoteEvent(note, stepStart, stepSpan, vel));
            }
        }

        // If this chord added no hits, the list is empty or its last entry starts before this
        // chord. In that case the chord is written as a sustained block so it still sounds.
        if (notes.Count == 0 || notes[^1].StartTick < startTick)
        {
            AddBlock(notes, voicing, startTick, durationTicks);
        }
    }

    private static void ApplySwing(List<NoteEvent> notes, float? ratio)
    {
        // No genre, no ratio or a non-positive ratio leaves timing unchanged.
        if (ratio is null or <= 0f)
        {
            return;
        }

        var eighth = SequencerClock.EighthNote;
        // The delay is a third of an eighth note scaled by the ratio and truncated to whole ticks;
        // a ratio of 0.5 gives about a sixth of an eighth.
        var delay = (long)(eighth * 0.33f * ratio.Value);

        for (var i = 0; i < notes.Count; i++)
        {
            var e = notes[i];
            // Only notes that start exactly on the off-beat eighth within a beat are pushed later;
            // all other positions stay put.
            var pos = e.StartTick % SequencerClock.TicksPerBeat;
            if (pos == eighth)
            {
                notes[i] = e with { StartTick = e.StartTick + delay };
            }
        }
    }

    private static void ApplyHumanize(List<NoteEvent> notes, float? amount)
    {
        if (amount is null or <= 0f)
        {
            return;
        }

        // The maximum jitter is 60 ticks times the amount, so 0.5 gives ±30 ticks. Amounts below
        // 1/60 truncate to zero and do nothing.
        var maxTickOffset = (long)(60f * amount.Value);
        if (maxTickOffset <= 0)
        {
            return;
        }

        for (var i = 0; i < notes.Count; i++)
        {
            var e = notes[i];
            var start = e.StartTick;
            // Notes at tick 0 keep their position. Other notes get a uniform random offset in
            // [−max, +max], floored at 0, so repeated calls give different timing.
            if (start == 0)
            {
                continue;
            }

            var offset = Random.Shared.NextInt64(-maxTickOffset, maxTickOffset + 1);
            notes[i] = e with { StartTick = Math.Max(0, start + offset) };
        }
    }

    /// <summary>
    /// Default groove hits the four beats of a 16-step bar, strongest on the first beat and next
    /// strongest on the third.
    /// </summary>
    private static ImmutableArray<float> DefaultSteps() =>
        [1f, 0f, 0f, 0f, 0.7f, 0f, 0f, 0f,
         0.85f, 0f, 0f, 0f, 0.7f, 0f, 0f, 0f];
}
