/*
 * Rewrites the selected notes of a pattern from a piano articulation preset and returns the old
 * and new notes as parallel arrays. Each note's velocity is first scaled by either a from–to
 * dynamic shape or a single dynamic level, then by attack character, and clamped. Its duration is
 * then scaled by articulation. The preset's timed events then cut sounding notes short or boost
 * nearby ones, and finally every pair is written back through ReplaceNote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Piano;

namespace Tortarix.UI.Instruments.Piano;

internal static class PianoArticulationEditService
{
    private const int TicksPerBeat = 480;
    /// <summary>
    /// Sforzando events boost notes whose start lies within this many ticks either side of the
    /// event tick.
    /// </summary>
    private const int SforzandoWindowTicks = 120; // 16th note at 480 TPB

    public static (NoteEvent[] before, NoteEvent[] after) ApplyPresetToSelection(
        Pattern pattern,
        IReadOnlyList<NoteEvent> selectedNotes,
        PianoArticulationPattern preset,
        double bpm)
    {
        // An empty selection leaves the pattern untouched and returns two empty arrays.
        if (selectedNotes.Count == 0) return (Array.Empty<NoteEvent>(), Array.Empty<NoteEvent>());

        var ordered = selectedNotes.OrderBy(n => n.StartTick).ToList();
        var sectionStart = ordered[0].StartTick;
        // The section runs from the earliest start to the latest note end, which need not be the
        // end of the last-starting note. For example, notes at 0 (960 long) and 480 (240 long)
        // give an end of 960.
        var sectionEnd = ordered.Max(n => n.StartTick + n.DurationTicks);
        // The one-tick floor keeps SectionFraction offsets defined for a zero-length selection.
        var sectionLength = Math.Max(1L, sectionEnd - sectionStart);

        var before = new NoteEvent[ordered.Count];
        var after = new NoteEvent[ordered.Count];

        for (var i = 0; i < ordered.Count; i++)
        {
            var n = ordered[i];
            before[i] = n;
            float velocity = n.Velocity;
            long duration = n.DurationTicks;

            // A dynamic shape takes precedence, and the single Dynamic level applies only when no
            // shape is set.
            if (preset.Feel.DynamicShape is { } shape)
            {
                // Position along the shape goes by note index, not tick. With 5 notes the third
                // gets t=0.5, which EaseIn turns into 0.25, so PP to MF gives 0.55+0.45*0.25 ≈
                // 0.66. A lone note takes the From level.
                var t = ordered.Count > 1 ? i / (double)(ordered.Count - 1) : 0.0;
                t = ApplyCurve(t, shape.Curve);
                var fromV = DynamicToMultiplier(shape.From);
                var toV = DynamicToMultiplier(shape.To);
                velocity *= (float)(fromV + (toV - fromV) * t);
            }
            else if (preset.Feel.Dynamic is { } level)
            {
                velocity *= (float)DynamicToMultiplier(level);
            }

            velocity *= (float)AttackToMultiplier(preset.Feel.AttackCharacter);
            // Clamping comes after both multipliers. For example, 0.9 with Sharp attack becomes
            // 1.08 and is clamped to 1.
            velocity = Math.Clamp(velocity, 0f, 1f);

            // Staccato quarters the length, so 480 ticks become 120. The one-tick floor keeps very
            // short notes from reaching zero.
            duration = Math.Max(1L, (long)(duration * ArticulationScale(preset.Feel.Articulation)));

            after[i] = n with { Velocity = velocity, DurationTicks = duration };
        }

        // Events run in preset order against the already-shaped notes, so a sforzando after a
        // dampen sees the shortened durations, and stacked sforzandi multiply.
        foreach (var evt in preset.Events)
        {
            var tick = ToTick(evt.Offset, sectionStart, sectionLength, preset.TimingMode, bpm);
            switch (evt)
            {
                case DampenStringsEvent damp:
                    for (var i = 0; i < after.Length; i++)
                    {
                        var n = after[i];
                        // Only notes still sounding across the tick are cut. A note starting
                        // exactly at the tick, or ending at or before it, is left alone.
                        if (n.StartTick < tick && n.StartTick + n.DurationTicks > tick)
                            after[i] = n with { DurationTicks = Math.Max(1L, tick - n.StartTick) };
                    }

                    break;
                case SforzandoEvent sf:
                    for (var i = 0; i < after.Length; i++)
                    {
                        var n = after[i];
                        // The window is inclusive: with the event at tick 960, notes starting from
                        // 840 through 1080 get the accent.
                        if (Math.Abs(n.StartTick - tick) <= SforzandoWindowTicks)
                            after[i] = n with { Velocity = Math.Clamp(n.Velocity * SforzandoMultiplier(sf.Accent), 0f, 1f) };
                    }

                    break;
            }
        }

        // Both arrays stay index-aligned in start-tick order, so each original note is swapped for
        // its own edited copy.
        for (var i = 0; i < before.Length; i++)
            pattern.ReplaceNote(before[i], after[i]);

        return (before, after);
    }

    internal static double ArticulationScale(ArticulationKind articulation) => articulation switch
    {
        ArticulationKind.Legato => 1.10,
        ArticulationKind.Portato => 1.00,
        ArticulationKind.Marcato => 0.50,
        ArticulationKind.Staccato => 0.25,
        _ => 1.00,
    };

    internal static double AttackToMultiplier(AttackCharacter character) => character switch
    {
        AttackCharacter.Gentle => 0.75,
        AttackCharacter.Neutral => 1.00,
        AttackCharacter.Sharp => 1.20,
        _ => 1.00,
    };

    /// <summary>
    /// Every value is at most 1.0, and any level not listed maps to 1.0, so dynamics here only
    /// soften velocity.
    /// </summary>
    internal static double DynamicToMultiplier(DynamicLevel level) => level switch
    {
        DynamicLevel.PPPP => 0.25,
        DynamicLevel.PPP => 0.40,
        DynamicLevel.PP => 0.55,
        DynamicLevel.P => 0.70,
        DynamicLevel.MP => 0.85,
        DynamicLevel.MF => 1.00,
        _ => 1.00,
    };

    /// <summary>
    /// At t=0.5, EaseIn gives 0.25 and EaseOut gives 0.75.
    /// </summary>
    private static double ApplyCurve(double t, DynamicCurve curve) => curve switch
    {
        DynamicCurve.EaseIn => t * t,
        DynamicCurve.EaseOut => 1 - (1 - t) * (1 - t),
        _ => t,
    };

    /// <summary>
    /// Applied before clamping to 1, so Sffz turns 0.4 into 0.8.
    /// </summary>
    private static float SforzandoMultiplier(SforzandoAccent accent) => accent switch
    {
        SforzandoAccent.Sf => 1.30f,
        SforzandoAccent.Sfz => 1.60f,
        SforzandoAccent.Sffz => 2.00f,
        _ => 1.00f,
    };

    /// <summary>
    /// Offsets count from the section start, and the long casts truncate. AbsoluteMs converts at
    /// bpm*480/60000 ticks per millisecond, so at 120 bpm, 500 ms gives 480 ticks. Unlisted modes
    /// return the section start.
    /// </summary>
    private static long ToTick(double offset, long sectionStart, long sectionLength, TimingMode mode, double bpm)
    {
        return mode switch
        {
            TimingMode.SectionFraction => sectionStart + (long)(offset * sectionLength),
            TimingMode.RelativeBeat => sectionStart + (long)(offset * TicksPerBeat),
            TimingMode.AbsoluteMs => sectionStart + (long)(offset * bpm * TicksPerBeat / 60000.0),
            _ => sectionStart,
        };
    }
}
