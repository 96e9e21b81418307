/*
 * Pairs each built-in rhythm skeleton with a voicing profile, a technique map and a velocity
 * envelope to form ready-made strum templates, then pairs each template with a StrumPattern. The
 * instances store only the Id strings of the rhythm, voicing and envelope they name, so those ids
 * are what tie a template to its parts. Initializing this class reads those Id fields, which runs
 * the static initializers of BuiltInRhythms, BuiltInVoicings and BuiltInVelocityEnvelopes first.
 */
using System.Collections.Immutable;

namespace Tortarix.Sequencer.Guitar.Templates;

public static class BuiltInTemplates
{
    /// <summary>
    /// Every template here uses TechniqueMap.Open and the Flat envelope; only the rhythm and
    /// voicing ids change between them.
    /// </summary>
    public static readonly StrumTemplateInstance RockabillyBoomChicka = new(
        RhythmId: BuiltInRhythms.RockabillyBoomChicka.Id,
        VoicingId: BuiltInVoicings.BoomChicka.Id,
        Technique: TechniqueMap.Open,
        VelocityId: BuiltInVelocityEnvelopes.Flat.Id);

    public static readonly StrumTemplateInstance SimpleFourOnFloor = new(
        RhythmId: BuiltInRhythms.SimpleFourOnFloor.Id,
        VoicingId: BuiltInVoicings.FullChord.Id,
        Technique: TechniqueMap.Open,
        VelocityId: BuiltInVelocityEnvelopes.Flat.Id);

    /// <summary>
    /// Pairs the eighth-note rhythm with the voicing whose mask 7 covers only the three lowest
    /// bits.
    /// </summary>
    public static readonly StrumTemplateInstance EurodancePowerChord8ths = new(
        RhythmId: BuiltInRhythms.EurodanceEighths.Id,
        VoicingId: BuiltInVoicings.LowStringsChunk.Id,
        Technique: TechniqueMap.Open,
        VelocityId: BuiltInVelocityEnvelopes.Flat.Id);

    public static readonly StrumTemplateInstance FolkFingerpick = new(
        RhythmId: BuiltInRhythms.FolkFingerpick.Id,
        VoicingId: BuiltInVoicings.TravisCycle.Id,
        Technique: TechniqueMap.Open,
        VelocityId: BuiltInVelocityEnvelopes.Flat.Id);

    public static readonly StrumTemplateInstance AscendingArpeggio = new(
        RhythmId: BuiltInRhythms.AscendingArpeggio.Id,
        VoicingId: BuiltInVoicings.ArpeggioAscending.Id,
        Technique: TechniqueMap.Open,
        VelocityId: BuiltInVelocityEnvelopes.Flat.Id);

    public static readonly StrumTemplateInstance DescendingArpeggio = new(
        RhythmId: BuiltInRhythms.DescendingArpeggio.Id,
        VoicingId: BuiltInVoicings.ArpeggioDescending.Id,
        Technique: TechniqueMap.Open,
        VelocityId: BuiltInVelocityEnvelopes.Flat.Id);

    /// <summary>
    /// The four chord-plus-picks templates share one voicing and differ only in which beat-specific
    /// rhythm they name.
    /// </summary>
    public static readonly StrumTemplateInstance ChordPlusPicksBeat1 = new(
        RhythmId: BuiltInRhythms.ChordPlusPicksBeat1.Id,
        VoicingId: BuiltInVoicings.ChordPlusPicks.Id,
        Technique: TechniqueMap.Open,
        VelocityId: BuiltInVelocityEnvelopes.Flat.Id);

    public static readonly StrumTemplateInstance ChordPlusPicksBeat2 = new(
        RhythmId: BuiltInRhythms.ChordPlusPicksBeat2.Id,
        VoicingId: BuiltInVoicings.ChordPlusPicks.Id,
        Technique: TechniqueMap.Open,
        VelocityId: BuiltInVelocityEnvelopes.Flat.Id);

    public static readonly StrumTemplateInstance ChordPlusPicksBeat3 = new(
        RhythmId: BuiltInRhythms.ChordPlusPicksBeat3.Id,
        VoicingId: BuiltInVoicings.ChordPlusPicks.Id,
        Technique: TechniqueMap.Open,
        VelocityId: BuiltInVelocityEnvelopes.Flat.Id);

    public static readonly StrumTemplateInstance ChordPlusPicksBeat4 = new(
        RhythmId: BuiltInRhythms.ChordPlusPicksBeat4.Id,
        VoicingId: BuiltInVoicings.ChordPlusPicks.Id,
        Technique: TechniqueMap.Open,
        VelocityId: BuiltInVelocityEnvelopes.Flat.Id);

    /// <summary>
    /// Each entry matches a template with the StrumPattern factory of the same name, except the
    /// beat-1 template, which pairs with ChordPlusPicks() without a beat suffix; the order follows
    /// BuiltInRhythms.All.
    /// </summary>
    public static readonly ImmutableArray<(StrumTemplateInstance, StrumPattern)> Pairs = ImmutableArray.Create(
        (RockabillyBoomChicka, StrumPattern.RockabillyBoomChicka()),
        (SimpleFourOnFloor, StrumPattern.SimpleFourOnFloor()),
        (EurodancePowerChord8ths, StrumPattern.EurodancePowerChord8ths()),
        (FolkFingerpick, StrumPattern.FolkFingerpick()),
        (AscendingArpeggio, StrumPattern.AscendingArpeggio()),
        (DescendingArpeggio, StrumPattern.DescendingArpeggio()),
        (ChordPlusPicksBeat1, StrumPattern.ChordPlusPicks()),
        (ChordPlusPicksBeat2, StrumPattern.ChordPlusPicksBeat2()),
        (ChordPlusPicksBeat3, StrumPattern.ChordPlusPicksBeat3()),
        (ChordPlusPicksBeat4, StrumPattern.ChordPlusPicksBeat4())
    );
}
