/*
 * Defines the preset voicing profiles, which give a string mask per step role, a repeating mask
 * cycle, or both. Masks are bytes with one bit per string: 63 sets the six low bits, 7 the lowest
 * three and 56 the next three, as the descriptions state. RoleAll builds the uniform profiles, and
 * the rest are written out by hand.
 */
using System.Collections.Immutable;

namespace Tortarix.Sequencer.Guitar.Templates;

public static class BuiltInVoicings
{
    /// <summary>
    /// Gives every StepRole except None the same mask, so None, the role of SkeletonStep.Rest, gets
    /// no rule while all real roles voice alike.
    /// </summary>
    private static VoicingProfile RoleAll(string id, string name, byte mask, string description, StrumCategory cat)
    {
        var builder = ImmutableDictionary.CreateBuilder<StepRole, VoicingRule>();
        foreach (var r in Enum.GetValues<StepRole>())
            if (r != StepRole.None) builder[r] = new VoicingRule(mask);
        return new VoicingProfile(id, name, builder.ToImmutable())
        {
            Description = description, Category = cat
        };
    }

    public static readonly VoicingProfile FullChord   = RoleAll("full-chord",         "Full Chord",
        63, "All six strings on every hit", StrumCategory.Basic);
    public static readonly VoicingProfile LowStringsChunk = RoleAll("low-strings-chunk", "Low Strings Chunk",
        7, "Low three strings only — bass chunks and power-chord shapes", StrumCategory.Basic);
    public static readonly VoicingProfile TrebleChop  = RoleAll("treble-chop",        "Treble Chop",
        56, "High three strings only — reggae/ska chop", StrumCategory.Basic);

    /// <summary>
    /// Rules only for Downbeat and Backbeat, the two roles the boom-chicka rhythm uses: 63 for
    /// steps 0 and 8, and 56 for steps 4 and 12.
    /// </summary>
    public static readonly VoicingProfile BoomChicka = new(
        Id: "boom-chicka",
        Name: "Boom-Chicka",
        RoleRules: ImmutableDictionary.CreateRange(new Dictionary<StepRole, VoicingRule>
        {
            [StepRole.Downbeat]    = new(63),
            [StepRole.Backbeat] = new(56),
        })
    ) { Description = "Full chord on 1 & 3, treble flick on 2 & 4", Category = StrumCategory.Basic };

    /// <summary>
    /// No role rules; the eight-entry cycle alternates the single low bits 1 and 2 with the paired
    /// masks 12 (bits 2 and 3) and 48 (bits 4 and 5).
    /// </summary>
    public static readonly VoicingProfile TravisCycle = new(
        Id: "travis-cycle",
        Name: "Travis Pick Cycle",
        RoleRules: ImmutableDictionary<StepRole, VoicingRule>.Empty
    ) { 
        Description = "Alternating thumb + finger pick masks",
        Category = StrumCategory.Folk,
        Cycle = new VoicingCycle(ImmutableArray.Create<byte>(
            1, 12, 2, 48, 1, 12, 2, 48
        ))
    };

    /// <summary>
    /// Walks one bit at a time from 1 to 32, then wraps to 1 and 2, filling eight entries, the same
    /// count as the hits in the ascending skeleton.
    /// </summary>
    public static readonly VoicingProfile ArpeggioAscending = new(
        Id: "arpeggio-ascending",
        Name: "Arpeggio Ascending",
        RoleRules: ImmutableDictionary<StepRole, VoicingRule>.Empty
    ) { 
        Description = "Single-string cycle low → high",
        Category = StrumCategory.Arpeggio,
        Cycle = new VoicingCycle(ImmutableArray.Create<byte>(
            1, 2, 4, 8, 16, 32, 1, 2
        ))
    };

    public static readonly VoicingProfile ArpeggioDescending = new(
        Id: "arpeggio-descending",
        Name: "Arpeggio Descending",
        RoleRules: ImmutableDictionary<StepRole, VoicingRule>.Empty
    ) { 
        Description = "Single-string cycle high → low",
        Category = StrumCategory.Arpeggio,
        Cycle = new VoicingCycle(ImmutableArray.Create<byte>(
            32, 16, 8, 4, 2, 1, 32, 16
        ))
    };

    /// <summary>
    /// Combines an Accent rule of 63 with a single-bit cycle; among the built-in rhythms only
    /// ChordPlusPicks marks a step as Accent.
    /// </summary>
    public static readonly VoicingProfile ChordPlusPicks = new(
        Id: "chord-plus-picks",
        Name: "Chord + Picks",
        RoleRules: ImmutableDictionary.CreateRange(new Dictionary<StepRole, VoicingRule>
        {
            [StepRole.Accent] = new(63)
        })
    ) { 
        Description = "Single-string picks with a full-chord accent",
        Category = StrumCategory.Arpeggio,
        Cycle = new VoicingCycle(ImmutableArray.Create<byte>(
            2, 1, 2, 4, 8, 16, 32, 1
        ))
    };

    public static readonly ImmutableArray<VoicingProfile> All = ImmutableArray.Create(
        FullChord, LowStringsChunk, TrebleChop, BoomChicka, TravisCycle,
        ArpeggioAscending, ArpeggioDescending, ChordPlusPicks);
}
