using Tortarix.FileFormats.Sfz.DTO;
using Tortarix.Sequencer.Midi;

namespace Tortarix.Audio.Sfz;

/// <summary>
/// Derives an <see cref="ArticulationMap"/> from an SFZ instrument by scanning its control opcodes.
///
/// Every opcode source that carries both a CC number and a label maps the articulation named by the
/// label to that CC; the first source for an articulation wins. A switch-default opcode sets the
/// default switch, which otherwise falls back to the sustain controller. Labels are matched by
/// keyword rather than by exact spelling, so "Sustain" and "sus" both resolve to
/// <see cref="Articulation.Sustain"/> without each instrument having to normalise itself.
/// </summary>
public static class ArticulationMapBuilder
{
    public static ArticulationMap BuildFromSfz(SfzFile sfz)
    {
        var controllers = new Dictionary<Articulation, int>();
        // -1 means no switch-default was found; it is later replaced by the sustain CC when one
        // exists.
        int defaultSwitch = -1;

        foreach (var opcodes in AllOpcodeSources(sfz))
        {
            if (GetInt(opcodes, OpCodeType.SwDefault) is { } swDefault)
            {
                // A later source's switch-default overrides an earlier one, unlike articulations,
                // where the first source wins.
                defaultSwitch = swDefault;
            }

            // A source is used only if it has both a CC and a label; otherwise it can only
            // contribute a switch-default.
            if (GetInt(opcodes, OpCodeType.Cc) is not { } ccNumber ||
                GetString(opcodes, OpCodeType.Label) is not { } label)
            {
                continue;
            }

            // Unrecognised labels are skipped, and a duplicate articulation keeps its first CC.
            if (MapLabel(label) is not { } articulation || controllers.ContainsKey(articulation))
            {
                continue;
            }

            controllers[articulation] = ccNumber;
        }

        // With no mapped articulations, the default switch is discarded too.
        if (controllers.Count == 0)
        {
            return ArticulationMap.None;
        }

        if (defaultSwitch < 0 && controllers.TryGetValue(Articulation.Sustain, out var sustain))
        {
            defaultSwitch = sustain;
        }

        return new ArticulationMap(controllers, defaultSwitch);
    }

    /// <summary>Matches an SFZ articulation label to an <see cref="Articulation"/> by keyword.</summary>
    internal static Articulation? MapLabel(string label)
    {
        // Underscores count as spaces, so "slide_up" and "Slide Up" both match "slide up".
        var normalised = label.ToLowerInvariant().Replace("_", " ").Trim();

        // Most keywords are matched as prefixes; the few that instruments bury inside longer labels
        // are matched anywhere.
        bool Has(string word) => normalised.Contains(word);

        // Order matters: the first matching rule wins, so "harmonic" is only tried after all the
        // earlier prefixes.
        if (normalised.StartsWith("sus")) return Articulation.Sustain;
        if (normalised.StartsWith("mute")) return Articulation.Mute;
        if (normalised.StartsWith("slide up") || normalised.StartsWith("slide in")) return Articulation.SlideUp;
        if (normalised.StartsWith("slide down") || normalised.StartsWith("slide out")) return Articulation.SlideDown;
        if (normalised.StartsWith("bend")) return Articulation.Bend;
        if (normalised.StartsWith("legato") || normalised.StartsWith("hammer") || normalised.StartsWith("pull")) return Articulation.Legato;
        if (Has("harmonic")) return Articulation.Harmonic;

        // A portamento is a slide between notes, played as legato.
        if (normalised.StartsWith("portament")) return Articulation.Legato;

        // Prefix-only, since "flute_nat_flutter_tongue" is a flutter-tongued note, not a harmonica
        // flutter effect.
        if (normalised.StartsWith("subtone") || normalised.StartsWith("breathy")) return Articulation.Subtone;
        if (normalised.StartsWith("flutter")) return Articulation.Flutter;

        // Orchestral labels, each matched as a prefix.
        if (normalised.StartsWith("arco")) return Articulation.Sustain;
        if (normalised.StartsWith("pizz")) return Articulation.Pizzicato;
        // Spiccato has no articulation of its own and is treated as pizzicato.
        if (normalised.StartsWith("spicc")) return Articulation.Pizzicato;
        if (normalised.StartsWith("trem")) return Articulation.Tremolo;
        if (normalised.StartsWith("sul pont")) return Articulation.SulPonticello;
        if (normalised.StartsWith("sul tast")) return Articulation.SulTasto;
        if (normalised.StartsWith("col legno")) return Articulation.ColLegno;
        // These substring matches come last, so a label that also matches an earlier rule keeps
        // that rule's articulation.
        if (Has("fret") || Has("squeak") || Has("string noise")) return Articulation.FretNoise;

        return null;
    }

    /// <summary>
    /// Sources are visited as globals, then top-level groups, then groups inside masters. This
    /// order decides which source wins for duplicate articulations and which switch-default
    /// applies. Master-level opcodes themselves are never read.
    /// </summary>
    private static IEnumerable<IReadOnlyList<OpCode>> AllOpcodeSources(SfzFile sfz)
    {
        foreach (var global in sfz.Globals) yield return global.Opcodes;
        foreach (var group in sfz.Groups) yield return group.Opcodes;
        foreach (var master in sfz.Masters)
        {
            foreach (var group in master.Groups) yield return group.Opcodes;
        }
    }

    /// <summary>
    /// Only the first opcode of the given type in a source is used.
    /// </summary>
    private static int? GetInt(IReadOnlyList<OpCode> opcodes, OpCodeType type)
        => opcodes.OfType<IntOpCode>().FirstOrDefault(o => o.Type == type)?.Value;

    private static string? GetString(IReadOnlyList<OpCode> opcodes, OpCodeType type)
        => opcodes.OfType<StringOpCode>().FirstOrDefault(o => o.Type == type)?.Value;
}
