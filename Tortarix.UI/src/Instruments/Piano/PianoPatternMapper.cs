/*
 * Converts catalog piano articulation pattern definitions into the sequencer's
 * PianoArticulationPattern. MapToSequencerPattern copies the id and name, translates the timing
 * mode and feel through the other helpers, and rebuilds each recognized section event as its
 * sequencer record. Optional catalog values get defaults: Legato articulation, Neutral attack, a
 * curve of 0 and false pedal flags. A missing dynamic shape or pedal stays null.
 */
using System.Collections.Generic;
using Tortarix.Catalog.Patterns;
using Tortarix.Sequencer.Piano;

namespace Tortarix.UI.Instruments.Piano;

/// <summary>
/// Maps catalog pattern definitions to sequencer runtime models.
/// </summary>
internal static class PianoPatternMapper
{
    /// <summary>
    /// Both sides use the same enum type, so only a null is replaced, and it becomes Legato.
    /// </summary>
    public static ArticulationKind MapArticulation(ArticulationKind? kind) =>
        kind ?? ArticulationKind.Legato;

    /// <summary>
    /// The catalog and sequencer enums hold the same three modes, so they map name for name; any
    /// other value becomes SectionFraction.
    /// </summary>
    public static TimingMode MapTimingMode(ArticulationTimingMode mode) =>
        mode switch
        {
            ArticulationTimingMode.AbsoluteMs => TimingMode.AbsoluteMs,
            ArticulationTimingMode.RelativeBeat => TimingMode.RelativeBeat,
            _ => TimingMode.SectionFraction,
        };

    public static PianoArticulationPattern MapToSequencerPattern(PianoArticulationPatternDefinition def)
    {
        // Map section events
        var sectionEvents = new List<PianoSectionEvent>();
        // Events keep their catalog order; an event of any type other than the three handled below
        // is dropped without error.
        foreach (var evt in def.Events)
        {
            switch (evt)
            {
                case ArticulationEvent.DampenStrings dampen:
                    sectionEvents.Add(new DampenStringsEvent(dampen.Offset, dampen.Duration));
                    break;
                case ArticulationEvent.PedalChange pedal:
                    // The catalog pedal offers only sustain and soft, so Sostenuto is always null;
                    // a null Pedal makes both flags null too.
                    sectionEvents.Add(new PedalChangeEvent(
                        pedal.Offset,
                        pedal.Pedal?.Sustain,
                        pedal.Pedal?.Soft,
                        Sostenuto: null));
                    break;
                case ArticulationEvent.Sforzando sfz:
                    sectionEvents.Add(new SforzandoEvent(sfz.Offset, ParseSforzando(sfz.Accent)));
                    break;
            }
        }

        // Only Curve and the pedal flags get defaults inside these objects; From, To and Dynamic
        // are copied unchanged.
        var shape = def.Feel.DynamicShape;
        return new PianoArticulationPattern
        {
            Id = def.Id,
            Name = def.Name,
            TimingMode = MapTimingMode(def.TimingMode),
            Feel = new PianoFeel
            {
                Articulation = MapArticulation(def.Feel.Articulation),
                Dynamic = def.Feel.Dynamic,
                AttackCharacter = def.Feel.AttackCharacter ?? AttackCharacter.Neutral,
                DynamicShape = shape is null
                    ? null
                    : new PianoDynamicShape
                    {
                        From = shape.From,
                        To = shape.To,
                        Curve = shape.Curve ?? 0,
                    },
            },
            Pedal = def.Pedal is null
                ? null
                : new PianoPedal { Sustain = def.Pedal.Sustain ?? false, Soft = def.Pedal.Soft ?? false },
            Events = sectionEvents,
        };
    }

    /// <summary>
    /// The comparison ignores case, so "SFZ" maps to Sfz. Any accent other than "sfz" or "sffz",
    /// including an unknown one, becomes Sfp.
    /// </summary>
    public static SforzandoAccent ParseSforzando(string accent) =>
        accent.ToLowerInvariant() switch
        {
            "sfz" => SforzandoAccent.Sfz,
            "sffz" => SforzandoAccent.Sffz,
            _ => SforzandoAccent.Sfp,
        };
}
