/*
 * Renders a piano section into MIDI events. Each logical note becomes a MIDI note: the pattern's
 * dynamic and attack feel scale its velocity, and its articulation scales its length. The
 * pattern's timed events are then placed against the section's span to shorten sounding notes,
 * boost nearby notes or add pedal control changes. Baseline pedals wrap the whole section in
 * on/off pairs, and the merged list is sorted by tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Piano;

namespace Tortarix.Sequencer.Articulation;

/// <summary>
/// Piano layer that turns logical notes into MIDI events. Note changes remain
/// absolute velocity/duration; pedal/control events are explicit and never
/// inferred from long notes.
/// </summary>
public sealed class PianoArticulationProfile : IArticulationProfile
{
    /// <summary>
    /// Standard MIDI controller numbers for the sustain, sostenuto and soft pedals; CC() sends 127
    /// for down and 0 for up.
    /// </summary>
    private const byte SustainCC = 64, SostenutoCC = 66, SoftCC = 67;
    private const int TicksPerBeat = 480;
    /// <summary>
    /// A sforzando boosts every note starting within this many ticks either side of it, a quarter
    /// beat at 480 ticks per beat.
    /// </summary>
    private const int SforzandoWindowTicks = 120;
    private readonly double _bpm;
    private readonly PianoArticulationPattern _pattern;

    public PianoArticulationProfile(PianoArticulationPattern pattern, double bpm = 120d)
    {
        _pattern = pattern;
        _bpm = bpm;
    }

    public IReadOnlyList<MidiEvent> Apply(IReadOnlyList<NoteEvent> notes)
    {
        // The early return keeps Min and Max below from running on an empty list.
        if (notes.Count == 0) return Array.Empty<MidiEvent>();
        var sectionStart = notes.Min(n => n.StartTick);
        var sectionEnd = notes.Max(n => n.StartTick + n.DurationTicks);
        // The section runs from the earliest start to the latest end, and its length is at least 1
        // tick even when every note has zero length.
        var sectionLength = Math.Max(1L, sectionEnd - sectionStart);
        // The extra 6 slots fit the three baseline pedal on/off pairs.
        var outEvents = new List<MidiEvent>(notes.Count + _pattern.Events.Count + 6);

        var total = notes.Count;
        for (var i = 0; i < total; i++)
        {
            var note = notes[i];
            var velocity = note.Velocity;
            var duration = note.DurationTicks;
            if (_pattern.Feel.DynamicShape is { } shape)
            {
                // The shape interpolates by note index, not time. With five notes running linearly
                // from PP (0.40) to F (1.00), the third note gets t = 0.5 and a multiplier of
                // 0.70. A lone note uses From.
                var t = ApplyCurve(total > 1 ? (double)i / (total - 1) : 0d, shape.Curve);
                var from = DynamicToMultiplier(shape.From);
                var to = DynamicToMultiplier(shape.To);
                velocity *= (float)(from + ((to - from) * t));
            }
            else if (_pattern.Feel.Dynamic is { } dynamic)
            {
                velocity *= (float)DynamicToMultiplier(dynamic);
            }

            // Attack multiplies after the dynamic, then the clamp applies, so Sharp (1.2) at F
            // saturates at full velocity.
            velocity *= (float)AttackToMultiplier(_pattern.Feel.AttackCharacter);
            velocity = Math.Clamp(velocity, 0f, 1f);
            // For example, 480 ticks staccato becomes 240 and legato becomes 528, never below 1
            // tick.
            duration = Math.Max(1L, (long)(duration * ArticulationScale(_pattern.Feel.Articulation)));
            outEvents.Add(new MidiEvent.Note(
                note.StartTick, note.MidiNote, velocity, duration, note.Articulation ?? Midi.Articulation.Sustain));
        }

        foreach (var evt in _pattern.Events)
        {
            // Events run in list order against notes already emitted, so effects compound; two
            // sforzandi near one note multiply it twice.
            var tick = ToTick(evt.Offset, sectionStart, sectionLength);
            switch (evt)
            {
                case DampenStringsEvent:
                    // Truncate notes already sounding at the stroke; later notes remain unchanged.
                    for (var i = 0; i < outEvents.Count; i++)
                    {
                        // Only notes that started strictly before the tick and still sound past it
                        // are cut; a note starting exactly at the tick is kept.
                        if (outEvents[i] is MidiEvent.Note o && o.Tick < tick && o.Tick + o.DurationTicks > tick)
                            outEvents[i] = o with { DurationTicks = Math.Max(1L, tick - o.Tick) };
                    }
                    break;
                case SforzandoEvent sforzando:
                    for (var i = 0; i < outEvents.Count; i++)
                    {
                        // The window is inclusive: a note 120 ticks away is boosted, one 121 ticks
                        // away is not.
                        if (outEvents[i] is not MidiEvent.Note o || Math.Abs(o.Tick - tick) > SforzandoWindowTicks) continue;
                        outEvents[i] = o with
                        {
                            Velocity = Math.Clamp(o.Velocity * SforzandoMultiplier(sforzando.Accent), 0f, 1f)
                        };
                    }
                    break;
                case PedalChangeEvent pedal:
                    if (pedal.Sustain is { } sustain) outEvents.Add(CC(tick, SustainCC, sustain));
                    if (pedal.Soft is { } soft) outEvents.Add(CC(tick, SoftCC, soft));
                    if (pedal.Sostenuto is { } sostenuto) outEvents.Add(CC(tick, SostenutoCC, sostenuto));
                    break;
            }
        }

        if (_pattern.Pedal is { } baseline)
        {
            if (baseline.Sustain) { outEvents.Add(CC(sectionStart, SustainCC, true)); outEvents.Add(CC(sectionEnd, SustainCC, false)); }
            if (baseline.Soft) { outEvents.Add(CC(sectionStart, SoftCC, true)); outEvents.Add(CC(sectionEnd, SoftCC, false)); }
            if (baseline.Sostenuto) { outEvents.Add(CC(sectionStart, SostenutoCC, true)); outEvents.Add(CC(sectionEnd, SostenutoCC, false)); }
        }

        // List.Sort is unstable, so events sharing a tick have no guaranteed order among
        // themselves.
        outEvents.Sort((a, b) => a.Tick.CompareTo(b.Tick));
        return outEvents;
    }


    private static double ApplyCurve(double t, DynamicCurve curve) => curve switch
    {
        DynamicCurve.EaseIn => t * t,
        DynamicCurve.EaseOut => 1d - ((1d - t) * (1d - t)),
        _ => t
    };
    private static double ArticulationScale(ArticulationKind articulation) => articulation switch
    {
        ArticulationKind.Legato => 1.1,
        ArticulationKind.Marcato => 1.0,
        ArticulationKind.Staccato => 0.5,
        ArticulationKind.Staccatissimo => 0.25,
        _ => 1.0
    };
    private static double AttackToMultiplier(AttackCharacter character) => character switch
    {
        AttackCharacter.Gentle => 0.75,
        AttackCharacter.Sharp => 1.2,
        _ => 1.0
    };
    private static MidiEvent.ControlChange CC(long tick, byte controller, bool on) =>
        new(tick, controller, on ? (byte)127 : (byte)0);
    /// <summary>
    /// Unlisted levels map to 1.0, the same as F.
    /// </summary>
    private static double DynamicToMultiplier(DynamicLevel level) => level switch
    {
        DynamicLevel.PPP => 0.25,
        DynamicLevel.PP => 0.40,
        DynamicLevel.P => 0.55,
        DynamicLevel.MP => 0.70,
        DynamicLevel.MF => 0.85,
        DynamicLevel.F => 1.00,
        _ => 1.00
    };
    private static float SforzandoMultiplier(SforzandoAccent accent) => accent switch
    {
        SforzandoAccent.Sf => 1.30f,
        SforzandoAccent.Sfz => 1.60f,
        SforzandoAccent.Sffz => 2.00f,
        _ => 1f
    };
    /// <summary>
    /// Casts truncate toward zero. For example, SectionFraction 0.5 over 1920 ticks adds 960,
    /// RelativeBeat 2 adds 960, and AbsoluteMs 500 at 120 bpm adds 480.
    /// </summary>
    private long ToTick(double offset, long sectionStart, long sectionLength) => _pattern.TimingMode switch
    {
        TimingMode.SectionFraction => sectionStart + (long)(offset * sectionLength),
        TimingMode.RelativeBeat => sectionStart + (long)(offset * TicksPerBeat),
        TimingMode.AbsoluteMs => sectionStart + (long)(offset * _bpm * TicksPerBeat / 60000.0),
        _ => sectionStart
    };
}
