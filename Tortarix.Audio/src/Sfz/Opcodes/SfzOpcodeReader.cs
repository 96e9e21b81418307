using Tortarix.FileFormats.Sfz.DTO;

namespace Tortarix.Audio.Sfz.Opcodes;

/// <summary>
/// Reads individual SFZ opcodes from a resolved opcode list, optionally merging across
/// region → group → master inheritance and evaluating CC modifier chains.
/// </summary>
internal static class SfzOpcodeReader
{
    /// <summary>
    /// Searches an opcode list for any <see cref="FloatOpCode"/> or <see cref="IntOpCode"/>
    /// with <paramref name="type"/> that declares modifiers, and returns its
    /// <see cref="CcModifier"/> list.  Returns <c>null</c> when the list supplies no
    /// modifiers for this opcode type.
    /// </summary>
    public static IReadOnlyList<CcModifier>? CollectModifiers(
        IReadOnlyList<OpCode> opcodes, OpCodeType type)
    {
        // Float opcodes are checked before int opcodes, so a float opcode without modifiers hides
        // nothing: the int search still runs and can supply modifiers for the same type.
        var fo = opcodes.OfType<FloatOpCode>()
                        .FirstOrDefault(o => o.Type == type);
        if (fo is not null && fo.Modifiers is { Count: > 0 })
            return fo.Modifiers;

        // Reached only when no float opcode of this type carries modifiers; the first int opcode
        // of the type is the only one consulted.
        var io = opcodes.OfType<IntOpCode>()
                        .FirstOrDefault(o => o.Type == type);
        if (io is not null && io.Modifiers is { Count: > 0 })
            return io.Modifiers;

        // Null, never an empty list, so callers can chain lookups with ?? across levels.
        return null;
    }

    /// <summary>
    /// Collects all <c>amp_velcurve_NNN</c> opcodes from master → group → region, returning a
    /// sorted list of <c>(velocity 1–127, gain 0.0–1.0)</c> pairs, or <c>null</c> when none exist.
    /// </summary>
    public static IReadOnlyList<(int Velocity, float Gain)>? CollectVelocityCurve(
        IReadOnlyList<OpCode> regionOpcodes,
        IReadOnlyList<OpCode> groupOpcodes,
        IReadOnlyList<OpCode>? masterOpcodes)
    {
        // Keyed by velocity so a later level overwrites an earlier one point by point; masters go
        // in first, then groups, then regions, giving the region the last word.
        var map = new Dictionary<int, float>();
        if (masterOpcodes is not null)
            foreach (var op in masterOpcodes.OfType<AmpVelcurveOpCode>())
                map[op.Velocity] = op.Gain;

        // A group point replaces a master point only at the same velocity; master points at other
        // velocities stay in the curve.
        foreach (var op in groupOpcodes.OfType<AmpVelcurveOpCode>())
            map[op.Velocity] = op.Gain;

        foreach (var op in regionOpcodes.OfType<AmpVelcurveOpCode>())
            map[op.Velocity] = op.Gain;

        // Sorted by velocity ascending; with master 64→0.5 and region 64→0.8 plus 127→1.0, the
        // result is (64, 0.8), (127, 1.0).
        return map.Count == 0
            ? null
            : map.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>Produces a compact display string for any opcode instance used in diagnostics.</summary>
    public static string FormatOpcode(OpCode o) => o switch
    {
        FloatOpCode fo => $"{fo.Value:F1}{(fo.Modifiers.Count > 0 ? $"[+{fo.Modifiers.Count}cc]" : "")}",
        IntOpCode io   => $"{io.Value}{(io.Modifiers.Count > 0 ? $"[+{io.Modifiers.Count}cc]" : "")}",
        _              => o.ToString() ?? "?"
    };

    /// <summary>
    /// Gets the filter type from opcodes, or <c>null</c> if not found.
    /// Generic method that can read FilType from region, group, or master opcodes.
    /// </summary>
    public static SfzFilterType? GetFilType(
        IReadOnlyList<OpCode> opcodes, OpCodeType target = OpCodeType.FilType) =>
        opcodes.OfType<FilTypeOpCode>()
               .FirstOrDefault(f => f.Type == target)
               ?.Value;

    /// <summary>
    /// Reads a float opcode with full inheritance resolution across region → group → master and
    /// any CC modifiers attached to the resolved opcode.  When <paramref name="ccState"/> is
    /// provided, evaluates each modifier's CC curve and adds the scaled result to the resolved
    /// base value.
    /// </summary>
    /// <param name="fallback">
    /// Value returned when neither the region, group, nor master define this opcode.
    /// </param>
    public static float GetFloat(
        SfzRegion region, SfzGroup group, IReadOnlyList<OpCode>? masterOpcodes,
        IReadOnlyDictionary<int, float>? ccState, OpCodeType type, float fallback = 0f)
    {
        // The first level that defines the opcode wins outright, with its own value and modifiers;
        // the fallback is used only when no level defines it, and it starts with an empty modifier
        // list.
        var res = GetFloatWithModifiers(region.Opcodes, type)
               ?? GetFloatWithModifiers(group.Opcodes,  type)
               ?? (masterOpcodes is not null ? GetFloatWithModifiers(masterOpcodes, type) : null)
               ?? (fallback, (IReadOnlyList<CcModifier>)Array.Empty<CcModifier>());

        // This value is the base; any CC contribution below is added to it and never replaces it.
        var v    = res.Item1;
        var mods = res.Item2;

        // If the winning opcode has no modifiers of its own, inherit them from the ancestor chain.
        if (mods.Count == 0)
        {
            // The group is consulted even when the group itself won, and then the master; this
            // lets a region value take modifiers declared higher up. When neither has any, the
            // empty list is kept.
            mods = CollectModifiers(group.Opcodes, type)
                ?? (masterOpcodes is not null ? CollectModifiers(masterOpcodes, type) : null)
                ?? mods;
        }

        // With no CC state, or an empty one, the base value is returned unmodulated even when
        // modifiers exist.
        if (mods.Count > 0 && ccState is not null && ccState.Count > 0)
        {
            foreach (var m in mods)
            {
                // A modifier whose CC has no entry in the state adds nothing. Each matching
                // modifier adds Scale times the curve output, so two modifiers on one CC both
                // count.
                if (ccState.TryGetValue(m.CcNumber, out var raw))
                    v += m.Scale * Resolution.SfzCcCurve.Evaluate(m.CurveId, raw);
            }
        }
        // No clamping is applied, so modulation can push the result past the opcode's usual range.
        return v;
    }

    /// <summary>Reads the first <see cref="FloatOpCode"/> with the given type from an opcode list, or <c>null</c>.</summary>
    public static float? GetFloat(IReadOnlyList<OpCode> opcodes, OpCodeType type) =>
        opcodes.OfType<FloatOpCode>()
               .FirstOrDefault(o => o.Type == type)
               ?.Value;

    /// <summary>
    /// Returns the effective float value from an opcode list without CC modifiers or inheritance.
    /// Handles both <see cref="FloatOpCode"/> and <see cref="IntOpCode"/>.
    /// </summary>
    public static float GetFloatDirect(IReadOnlyList<OpCode> opcodes, OpCodeType type, float fallback = 0f)
    {
        // A float opcode takes precedence over an int opcode of the same type; the int is widened
        // to float.
        if (opcodes.OfType<FloatOpCode>().FirstOrDefault(o => o.Type == type) is { } fo) return fo.Value;
        if (opcodes.OfType<IntOpCode>().FirstOrDefault(o => o.Type == type) is { } io) return io.Value;
        return fallback;
    }

    /// <summary>
    /// Finds the first <see cref="FloatOpCode"/> or <see cref="IntOpCode"/> of the given
    /// <paramref name="type"/> in an opcode list *without* CC modifier evaluation, returning
    /// both the base value and its modifier list.  Used by
    /// <see cref="GetFloat(SfzRegion, SfzGroup, IReadOnlyList{OpCode}?, IReadOnlyDictionary{int,float}?, OpCodeType, float)"/>
    /// to locate the winning opcode at each inheritance level.
    /// </summary>
    public static (float Value, IReadOnlyList<CcModifier> Modifiers)? GetFloatWithModifiers(
        IReadOnlyList<OpCode> opcodes, OpCodeType type)
    {
        // Unlike CollectModifiers, any opcode of the type counts here, even one with no modifiers.
        var fo = opcodes.OfType<FloatOpCode>()
                        .FirstOrDefault(o => o.Type == type);
        if (fo is not null)
            return (fo.Value, fo.Modifiers);

        var io = opcodes.OfType<IntOpCode>()
                        .FirstOrDefault(o => o.Type == type);
        if (io is not null)
            return (io.Value, io.Modifiers);

        // Null means no opcode of this type at this level, which lets the inheritance chain move
        // on to the parent.
        return null;
    }

    /// <summary>Reads the first <see cref="IntOpCode"/> with the given type from a region, group, or flat opcode list.</summary>
    public static int? GetInt(this SfzRegion region, OpCodeType type) =>
        region.Opcodes.OfType<IntOpCode>().FirstOrDefault(o => o.Type == type)?.Value;

    /// <inheritdoc cref="GetInt(SfzRegion, OpCodeType)"/>
    public static int? GetInt(this SfzGroup group, OpCodeType type) =>
        group.Opcodes.OfType<IntOpCode>().FirstOrDefault(o => o.Type == type)?.Value;

    /// <inheritdoc cref="GetInt(SfzRegion, OpCodeType)"/>
    public static int? GetInt(this IReadOnlyList<OpCode> opcodes, OpCodeType type) =>
        opcodes.OfType<IntOpCode>().FirstOrDefault(o => o.Type == type)?.Value;

    /// <summary>Returns the loop mode from the first <see cref="LoopModeOpCode"/> present, or <c>null</c>.</summary>
    public static LoopMode? GetLoopMode(IReadOnlyList<OpCode> opcodes) =>
        opcodes.OfType<LoopModeOpCode>().FirstOrDefault()?.Value;

    /// <summary>Returns the off mode from the first <see cref="OffModeOpCode"/> present, or <c>null</c>.</summary>
    public static OffMode? GetOffMode(IReadOnlyList<OpCode> opcodes) =>
        opcodes.OfType<OffModeOpCode>().FirstOrDefault()?.Value;

    /// <summary>Returns the trigger from the first <see cref="TriggerOpCode"/> in the given opcodes, or <c>null</c>.</summary>
    public static Trigger? GetTrigger(this SfzRegion region) =>
        GetTrigger(region.Opcodes);

    /// <inheritdoc cref="GetTrigger(SfzRegion)"/>
    public static Trigger? GetTrigger(this SfzGroup group) =>
        GetTrigger(group.Opcodes);

    /// <inheritdoc cref="GetTrigger(SfzRegion)"/>
    public static Trigger? GetTrigger(this IReadOnlyList<OpCode> opcodes) =>
        opcodes.OfType<TriggerOpCode>().FirstOrDefault()?.Value;
}
