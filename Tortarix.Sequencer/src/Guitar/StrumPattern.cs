using System.Collections.Generic;
using System.Linq;

using Tortarix.Sequencer.Guitar.Templates;

namespace Tortarix.Sequencer.Guitar;

/// <summary>
///     Defines the strumming rhythm for a guitar track as an array of 16 sixteenth-note
///     steps covering one bar. Each step specifies a direction and which strings to hit.
/// </summary>
public sealed class StrumPattern
{
    public StrumPattern(string name, StrumStep[] steps)
    {
        Name = name;
        Steps = steps;
    }

    public string? Description { get; set; }
    public string Name { get; set; }

    /// <summary>Number of steps in the pattern (16 for a full bar).</summary>
    public int StepCount => Steps!.Length;

    public StrumStep[]? Steps { get; set; }

    /// <summary>Ascending arpeggio — single pick per eighth, low strings to high.</summary>
    public static StrumPattern AscendingArpeggio()
    {
        // Each mask holds a single string bit; eight entries fill the eight eighth-note steps used
        // by AllPicks.
        var masks = new byte[] { 0b000001, 0b000010, 0b000100, 0b001000, 0b010000, 0b100000, 0b000001, 0b000010 };
        var vels = new[] { 0.80f, 0.70f, 0.75f, 0.68f, 0.72f, 0.65f, 0.70f, 0.68f };
        var r = AllPicks(masks, vels, "Arpeggio (Ascending)");
        r.Description = "Single strings low to high — no full chord hit";
        return r;
    }

    /// <summary>Empty pattern — all steps silent.</summary>
    public static StrumPattern Blank() => new("Blank", Empty16());

    public static IReadOnlyList<StrumPattern> BuiltIns()
    {
        // Each built-in template is materialized against the shared registry, producing new
        // instances on every call.
        var registry = BuiltInRegistry;
        var result = new List<StrumPattern>(BuiltInTemplates.Pairs.Length);
        foreach (var (template, _) in BuiltInTemplates.Pairs)
            result.Add(StrumTemplateResolver.Materialize(template, registry));
        return result;
    }

    /// <summary>Chord on beat 1 (full), single strings for the rest of the bar.</summary>
    public static StrumPattern ChordPlusPicks()
    {
        // Index counts eighth notes, so 0, 2, 4 and 6 are beats 1 to 4.
        var r = ChordOnEighthBeat(0, "Chord + Arpeggio");
        r.Description = "Full chord on beat 1, single strings for the rest of the bar";
        return r;
    }

    public static StrumPattern ChordPlusPicksBeat2()
    {
        var r = ChordOnEighthBeat(2, "Chord + Arpeggio (Beat 2)");
        r.Description = "Single strings with a chord accent on beat 2";
        return r;
    }

    public static StrumPattern ChordPlusPicksBeat3()
    {
        var r = ChordOnEighthBeat(4, "Chord + Arpeggio (Beat 3)");
        r.Description = "Single strings with a chord accent on beat 3";
        return r;
    }

    public static StrumPattern ChordPlusPicksBeat4()
    {
        var r = ChordOnEighthBeat(6, "Chord + Arpeggio (Beat 4)");
        r.Description = "Single strings with a chord accent on beat 4";
        return r;
    }

    /// <summary>
    ///     Descending arpeggio — single pick per eighth, high strings to low.
    /// </summary>
    public static StrumPattern DescendingArpeggio()
    {
        var masks = new byte[] { 0b100000, 0b010000, 0b001000, 0b000100, 0b000010, 0b000001, 0b100000, 0b010000 };
        var vels = new[] { 0.80f, 0.70f, 0.72f, 0.68f, 0.70f, 0.65f, 0.72f, 0.68f };
        var r = AllPicks(masks, vels, "Arpeggio (Descending)");
        r.Description = "Single strings high to low — no full chord hit";
        return r;
    }

    /// <summary>All 8th notes on low strings; accents on beats 1 &amp; 3.</summary>
    public static StrumPattern EurodancePowerChord8ths()
    {
        var steps = Empty16();
        var velT = new[] { 0.95f, 0.75f, 0.80f, 0.72f, 0.90f, 0.72f, 0.80f, 0.70f };
        // Even indices are the eighth-note positions in the 16-step grid.
        var tickT = new[] { 0, 2, 4, 6, 8, 10, 12, 14 };
        for (var i = 0; i < tickT.Length; i++)
            steps[tickT[i]] = StrumStep.Down(StrumStep.LowStrings, velT[i]);
        return new("Eurodance Power-Chord 8ths", steps)
        {
            Description = "All 8th notes on low strings, accents on beats 1 & 3"
        };
    }

    /// <summary>
    ///     Thumb alternates bass strings; fingers pluck treble strings — fingerstyle feel.
    /// </summary>
    public static StrumPattern FolkFingerpick()
    {
        var steps = Empty16();
        steps[0] = StrumStep.Pick(StrumStep.String1, 0.80f);
        steps[2] = StrumStep.Pick(StrumStep.Strings34, 0.65f);
        steps[4] = StrumStep.Pick(StrumStep.String2, 0.75f);
        steps[6] = StrumStep.Pick(StrumStep.Strings56, 0.62f);
        steps[8] = StrumStep.Pick(StrumStep.String1, 0.78f);
        steps[10] = StrumStep.Pick(StrumStep.Strings34, 0.65f);
        steps[12] = StrumStep.Pick(StrumStep.String2, 0.72f);
        steps[14] = StrumStep.Pick(StrumStep.Strings56, 0.60f);
        return new("Folk Fingerpick", steps)
        {
            Description = "Thumb alternates bass strings; fingers pluck treble strings"
        };
    }

    /// <summary>Single unstaggered down strum on beat 1. Selected when the track strum is set to "None".</summary>
    public static StrumPattern None()
    {
        var steps = Empty16();
        // StrumSpeed 0 makes every string start on the same tick.
        steps[0] = StrumStep.Down() with { StrumSpeed = 0 };
        return new("None", steps);
    }

    /// <summary>Full strum on beats 1 &amp; 3; treble flick on beats 2 &amp; 4 (boom-chicka).</summary>
    public static StrumPattern RockabillyBoomChicka()
    {
        var steps = Empty16();
        steps[0] = StrumStep.Down(vel: 0.90f);
        steps[4] = StrumStep.Up(vel: 0.65f);
        steps[8] = StrumStep.Down(vel: 0.85f);
        steps[12] = StrumStep.Up(vel: 0.65f);
        return new("Rockabilly Boom-Chicka", steps)
        {
            Description = "Full strum on beats 1 & 3, treble flick on 2 & 4"
        };
    }

    /// <summary>Full strum on every beat — playable starting point for any style.</summary>
    public static StrumPattern SimpleFourOnFloor()
    {
        var steps = Empty16();
        steps[0] = StrumStep.Down(vel: 0.85f);
        steps[4] = StrumStep.Down(vel: 0.78f);
        steps[8] = StrumStep.Down(vel: 0.82f);
        steps[12] = StrumStep.Down(vel: 0.78f);
        return new("Simple Four-on-Floor", steps)
        {
            Description = "Full strum on every beat — good starting point for any style"
        };
    }

    private static StrumPattern AllPicks(byte[] masks, float[] velocities, string name)
    {
        var steps = Empty16();
        // Requires at least eight masks and velocities; only even steps are filled, leaving the
        // 16ths between them silent.
        for (var i = 0; i < 8; i++)
            steps[i * 2] = StrumStep.Pick(masks[i], velocities[i]);
        return new(name, steps);
    }

    private static readonly StrumTemplateRegistry BuiltInRegistry = new();

    private static StrumPattern ChordOnEighthBeat(int eighthBeatIndex, string name)
    {
        // Single-string picks for the non-accented eighth beats
        var normalMasks = new byte[] { 0b000010, 0b000001, 0b000010, 0b000100, 0b001000, 0b010000, 0b100000, 0b000001 };
        var vels = new[] { 0.65f, 0.72f, 0.68f, 0.65f, 0.63f, 0.65f, 0.62f, 0.68f };
        var steps = Empty16();
        for (var i = 0; i < 8; i++)
            steps[i * 2] = i == eighthBeatIndex
                ? StrumStep.Down(vel: 0.90f) // accented full-chord hit
                : StrumStep.Pick(normalMasks[i], vels[i]);
        return new(name, steps);
    }

    /// <summary>
    /// Every built-in pattern starts as 16 silent steps; generators fill only the steps they need.
    /// </summary>
    private static StrumStep[] Empty16() => Enumerable.Repeat(StrumStep.Empty, 16).ToArray();
}
