/*
 * Attaches humanization, ornament, stutter and swing effects to a pattern's effect layer, keyed by
 * each note's index in pattern.Events. The bulk methods first remove every effect of their source,
 * so running them again replaces the effects instead of adding to them. The single-note
 * ApplyHumanization, ApplyOrnament and per-note ApplySwing add an entry without removing any.
 * ApplyStutter and ApplyStutterProgression replace only the stutter on the notes they touch. All
 * random choices come from one Random owned by the service instance. HumanizeAll groups notes that
 * start within 2 ticks of each other so that chord members share one base offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Core;
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Effects;

public sealed class NoteEffectService
{
    private readonly Random _rng = new();

    /// <summary>
    /// The only stutter counts SnapToGrid can return; any requested count is moved to the nearest
    /// of these.
    /// </summary>
    private static readonly int[] ValidSubdivisions = [2, 3, 4, 6, 8, 16];

    public void ApplyHumanization(Pattern pattern, int noteIndex, GeneralMidiFamily family,
        float genreScale = 1f)
    {
        // The settings depend on the instrument family and are scaled by the genre factor. A note
        // flagged VelocityManual still gets timing and duration jitter, but its velocity offset
        // stays 0.
        var settings = HumanizationSettings.ForFamily(family).ScaleBy(genreScale);
        var note = pattern.Events[noteIndex];
        var velocityManual = pattern.Properties.Get<bool>(
            noteIndex, NoteProperties.VelocityManual, false);
        var effect = GenerateEffect(settings, note.StartTick, note.MidiNote, velocityManual);
        // No existing humanize entry is removed first; RemoveHumanization clears the entries for
        // one note.
        pattern.EffectLayer.Add(noteIndex, effect);
    }

    public void ApplyOrnament(Pattern pattern, int noteIndex, float probability)
    {
        // A probability of zero or less disables ornaments. A probability of 1 or more always
        // passes the roll, because NextSingle is below 1.
        if (probability <= 0f) return;

        var note = pattern.Events[noteIndex];
        // Notes shorter than 240 ticks are never ornamented, and a mordent also needs at least 480
        // ticks.
        if (note.DurationTicks < 240L) return;
        if (_rng.NextSingle() > probability) return;

        var type = OrnamentType.GraceNote;
        // About a third of long-enough notes become mordents. Notes from 240 to 479 ticks are
        // always grace notes.
        if (_rng.NextSingle() < 0.33f && note.DurationTicks >= 480L)
            type = OrnamentType.Mordent;

        // Sixty percent of ornaments use the note one semitone above and the rest one below. Forty
        // percent of mordents double this to two semitones.
        var interval = _rng.NextSingle() < 0.6f ? 1 : -1;
        if (type == OrnamentType.Mordent && _rng.NextSingle() < 0.4f)
            interval *= 2;

        pattern.EffectLayer.Add(noteIndex, new OrnamentEffect
        {
            Type = type,
            IntervalSemitones = interval
        });
    }

    public void ApplyOrnaments(Pattern pattern, float probability)
    {
        // Clearing first means every call rerolls all ornaments, and a probability of zero simply
        // removes them.
        pattern.EffectLayer.RemoveAllBySource("ornament");
        if (probability <= 0f) return;

        for (int i = 0; i < pattern.Events.Count; i++)
        {
            var note = pattern.Events[i];
            // Same thresholds and odds as the single-note ApplyOrnament.
            if (note.DurationTicks < 240L) continue;
            if (_rng.NextSingle() > probability) continue;

            var type = OrnamentType.GraceNote;
            if (_rng.NextSingle() < 0.33f && note.DurationTicks >= 480L)
                type = OrnamentType.Mordent;

            var interval = _rng.NextSingle() < 0.6f ? 1 : -1;
            if (type == OrnamentType.Mordent && _rng.NextSingle() < 0.4f)
                interval *= 2;

            pattern.EffectLayer.Add(i, new OrnamentEffect
            {
                Type = type,
                IntervalSemitones = interval
            });
        }
    }

    public void ApplyStutter(Pattern pattern, int noteIndex, int subdivisions,
        float velocityDecay = 0.3f, float gatePercent = 0.8f,
        StutterVelocityCurve curve = StutterVelocityCurve.Linear)
    {
        // Only this note's earlier stutter is replaced.
        pattern.EffectLayer.RemoveBySource(noteIndex, "stutter");
        pattern.EffectLayer.Add(noteIndex, new StutterEffect
        {
            Subdivisions = SnapToGrid(subdivisions),
            VelocityDecay = velocityDecay,
            GatePercent = gatePercent,
            VelocityCurve = curve
        });
    }

    public void ApplyStutterProgression(Pattern pattern, IReadOnlyList<int> noteIndices,
        int startSubdivisions, int endSubdivisions,
        float velocityDecay = 0.3f, float gatePercent = 0.8f,
        StutterVelocityCurve curve = StutterVelocityCurve.Linear)
    {
        for (int i = 0; i < noteIndices.Count; i++)
        {
            // t runs from 0 to 1 across the list; a single index uses the start count.
            float t = noteIndices.Count > 1 ? (float)i / (noteIndices.Count - 1) : 0f;
            // Example: start 2 and end 16 over four notes gives 2, 6.67, 11.33 and 16. These round
            // to 2, 7, 11 and 16 and snap to 2, 6, 8 and 16.
            int sub = SnapToGrid((int)Math.Round(startSubdivisions + t * (endSubdivisions - startSubdivisions)));
            pattern.EffectLayer.RemoveBySource(noteIndices[i], "stutter");
            pattern.EffectLayer.Add(noteIndices[i], new StutterEffect
            {
                Subdivisions = sub,
                VelocityDecay = velocityDecay,
                GatePercent = gatePercent,
                VelocityCurve = curve
            });
        }
    }

    public void ApplySwing(Pattern pattern, float swingRatio)
    {
        // Clears first, so a ratio of zero or less leaves the pattern with no swing.
        pattern.EffectLayer.RemoveAllBySource("swing");
        if (swingRatio <= 0f) return;

        for (int i = 0; i < pattern.Events.Count; i++)
        {
            long offsetTicks = SwingMath.OffsetTicks(pattern.Events[i].StartTick, swingRatio);
            // Only notes in the second half of a 480-tick span get a positive offset; notes with a
            // zero offset get no entry.
            if (offsetTicks > 0L)
                pattern.EffectLayer.Add(i, new SwingEffect { TickOffset = offsetTicks });
        }
    }

    public void ApplySwing(Pattern pattern, int noteIndex, float swingRatio)
    {
        // Adds without clearing; SwingPlugin uses only the first SwingEffect it finds for a note.
        if (swingRatio <= 0f) return;

        long offsetTicks = SwingMath.OffsetTicks(pattern.Events[noteIndex].StartTick, swingRatio);
        if (offsetTicks <= 0L) return;

        pattern.EffectLayer.Add(noteIndex, new SwingEffect
        {
            TickOffset = offsetTicks
        });
    }

    public void ClearHumanization(Pattern pattern)
        => pattern.EffectLayer.RemoveAllBySource("humanize");

    public void ClearOrnaments(Pattern pattern)
        => pattern.EffectLayer.RemoveAllBySource("ornament");

    public void ClearStutter(Pattern pattern)
        => pattern.EffectLayer.RemoveAllBySource("stutter");

    public void ClearSwing(Pattern pattern)
        => pattern.EffectLayer.RemoveAllBySource("swing");

    public void HumanizeAll(Pattern pattern, GeneralMidiFamily family)
        => HumanizeAll(pattern, family, genreScale: 1f);

    public void HumanizeAll(Pattern pattern, GeneralMidiFamily family, float genreScale)
    {
        // Clearing before grouping makes HumanizeAll a full replacement of earlier humanization.
        pattern.EffectLayer.RemoveAllBySource("humanize");
        var settings = HumanizationSettings.ForFamily(family).ScaleBy(genreScale);
        ApplyHumanization(pattern, settings);
    }

    public void RemoveHumanization(Pattern pattern, int noteIndex)
        => pattern.EffectLayer.RemoveBySource(noteIndex, "humanize");

    // -----------------------------------------------------------------------
    // Internal logic
    // -----------------------------------------------------------------------

    private void ApplyHumanization(Pattern pattern, HumanizationSettings settings)
    {
        var groups = GroupSimultaneousNotes(pattern);

        foreach (var group in groups)
        {
            // A lone note is handled exactly like the single-note ApplyHumanization.
            if (group.Count == 1)
            {
                var e = pattern.Events[group[0]];
                bool vm = pattern.Properties.Get<bool>(group[0], NoteProperties.VelocityManual, false);
                pattern.EffectLayer.Add(group[0],
                    GenerateEffect(settings, e.StartTick, e.MidiNote, vm));
            }
            else
            {
                var first = pattern.Events[group[0]];
                // Integer mean pitch, truncated. For example, 60, 64 and 67 average to 63. It
                // feeds the group's metric velocity shaping.
                int avgNote = 0;
                foreach (int idx in group)
                    avgNote += pattern.Events[idx].MidiNote;
                avgNote /= group.Count;

                // The shared base is made with manual velocity off; each member's manual flag is
                // applied below.
                var groupEffect = GenerateEffect(settings, first.StartTick, avgNote, false);

                foreach (int idx in group)
                {
                    var note = pattern.Events[idx];
                    bool vm = pattern.Properties.Get<bool>(idx, NoteProperties.VelocityManual, false);
                    float noteVelOffset = vm ? 0f : RandomFloatOffset(settings.ChordVelocitySpread);
                    // Each member gets the group base plus a small chord spread, so chord notes
                    // stay close together but not identical. Manual-velocity members keep a
                    // velocity offset of 0.
                    var effect = new HumanizationEffect
                    {
                        TickOffset = groupEffect.TickOffset + RandomOffset(settings.ChordTimingSpread),
                        DurationOffset = groupEffect.DurationOffset + RandomOffset(settings.ChordDurationSpread),
                        VelocityOffset = vm ? 0f : groupEffect.VelocityOffset + noteVelOffset
                    };
                    pattern.EffectLayer.Add(idx, effect);
                }
            }
        }
    }

    private HumanizationEffect GenerateEffect(
        HumanizationSettings settings,
        long startTick,
        int midiNote,
        bool velocityManual)
    {
        float velocityBase = 0f;
        if (!velocityManual)
        {
            // The velocity offset is the metric shaping plus noise of up to ±40% of the maximum.
            // For example, a maximum of 0.1 allows noise from -0.04 to 0.04.
            float phase = MetricVelocityShaper.ComputeOffset(startTick, midiNote,
                settings.MaxVelocityOffset);
            float noise = RandomFloatOffset(settings.MaxVelocityOffset * 0.4f);
            velocityBase = phase + noise;
        }

        return new HumanizationEffect
        {
            TickOffset = RandomOffset(settings.MaxTimingTicks),
            DurationOffset = RandomOffset(settings.MaxDurationTicks),
            VelocityOffset = velocityBase
        };
    }

    private List<List<int>> GroupSimultaneousNotes(Pattern pattern)
    {
        var events = pattern.Events;
        // An empty pattern gives no groups; otherwise there is at least one.
        if (events.Count == 0) return new List<List<int>>();

        // The sort keeps each note's original index, which is what the effect layer is keyed by.
        var sorted = events
            .Select((e, i) => (Index: i, e.StartTick))
            .OrderBy(x => x.StartTick)
            .ToList();

        var groups = new List<List<int>>();
        var current = new List<int> { sorted[0].Index };
        long groupStart = sorted[0].StartTick;

        for (int i = 1; i < sorted.Count; i++)
        {
            // Each note is measured from the group's first tick, not from the previous note.
            // Starts 0, 2 and 4 give the groups [0, 2] and [4].
            if (sorted[i].StartTick - groupStart <= 2L)
                current.Add(sorted[i].Index);
            else
            {
                groups.Add(current);
                current = [sorted[i].Index];
                groupStart = sorted[i].StartTick;
            }
        }

        groups.Add(current);
        return groups;
    }

    // -----------------------------------------------------------------------
    // Random helpers
    // -----------------------------------------------------------------------

    private float RandomFloatOffset(float max)
    {
        // The result is uniform in [-max, max); a non-positive max gives 0.
        if (max <= 0f) return 0f;
        return (_rng.NextSingle() * 2f - 1f) * max;
    }

    private long RandomOffset(int max)
    {
        if (max <= 0) return 0;
        // Random.Next excludes its upper bound, so max + 1 makes max itself reachable.
        return _rng.Next(-max, max + 1);
    }

    private static int SnapToGrid(int value)
    {
        // On a tie the smaller value wins, because the test is a strict less-than. So 5 becomes 4,
        // 12 becomes 8, 0 becomes 2 and 100 becomes 16.
        int nearest = ValidSubdivisions[0];
        int bestDist = Math.Abs(value - nearest);

        for (int i = 1; i < ValidSubdivisions.Length; i++)
        {
            int dist = Math.Abs(value - ValidSubdivisions[i]);
            if (dist < bestDist)
            {
                bestDist = dist;
                nearest = ValidSubdivisions[i];
            }
        }

        return nearest;
    }
}
