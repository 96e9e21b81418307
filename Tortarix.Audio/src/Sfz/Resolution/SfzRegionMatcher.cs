/*
 * Decides whether an SFZ region should sound for a note, for either an attack or a release.
 * RegionMatches looks up each setting on the region first, then the group, then the master list,
 * with defaults when none has it. It checks trigger type, key range, velocity range and then CC
 * conditions, and returns false at the first one that fails. CcConditionsMatch compares CC state,
 * scaled to integers, against the lo/hi CC bounds.
 */
using Tortarix.Audio.Sfz.Opcodes;
using Tortarix.FileFormats.Sfz.DTO;

namespace Tortarix.Audio.Sfz.Resolution;

internal static class SfzRegionMatcher
{
    public static bool CcConditionsMatch(
        IReadOnlyList<OpCode> opcodes,
        IReadOnlyDictionary<int, float>? ccDefaults)
    {
        // Every LoCc and HiCc bound must hold, with both ends inclusive. Other CC condition types
        // are passed over, and an empty list matches.
        foreach (var opcode in opcodes)
        {
            if (opcode is not CcConditionOpCode condition)
            {
                continue;
            }

            // A CC missing from the state, or a null state, is read as 0; 0.5 scales to 63.
            var currentValue = ccDefaults?.TryGetValue(condition.CcNumber, out var v) == true ? v : 0f;
            var ccIntValue = (int)(currentValue * 127);

            if (opcode.Type == OpCodeType.LoCc && ccIntValue < condition.Value)
            {
                return false;
            }

            if (opcode.Type == OpCodeType.HiCc && ccIntValue > condition.Value)
            {
                return false;
            }
        }

        return true;
    }

    public static bool RegionMatches(
        SfzRegion region,
        SfzGroup group,
        IReadOnlyList<OpCode>? masterOpcodes,
        int midiNote,
        float velocity,
        IReadOnlyDictionary<int, float>? ccDefaults,
        bool forRelease = false)
    {
        var trigger = region.GetTrigger()
                      ?? group.GetTrigger()
                      ?? masterOpcodes?.GetTrigger();

        if (forRelease)
        {
            // Release: match only release-type regions
            if (trigger is not (Trigger.Release or Trigger.ReleaseKey))
            {
                return false;
            }
        }
        else
        {
            // Normal attack: skip release-type regions
            if (trigger is Trigger.Release or Trigger.ReleaseKey)
            {
                return false;
            }
        }

        var lokey = region.GetInt(OpCodeType.LoKey)
                    ?? group.GetInt(OpCodeType.LoKey)
                    ?? masterOpcodes?.GetInt(OpCodeType.LoKey)
                    ?? 0;
        var hikey = region.GetInt(OpCodeType.HiKey)
                    ?? group.GetInt(OpCodeType.HiKey)
                    ?? masterOpcodes?.GetInt(OpCodeType.HiKey)
                    ?? 127;

        var key = region.GetInt(OpCodeType.Key)
                  ?? group.GetInt(OpCodeType.Key)
                  ?? masterOpcodes?.GetInt(OpCodeType.Key);

        // A single key setting replaces both the lo and hi bounds, whichever level they came from.
        if (key is not null)
        {
            lokey = key.Value;
            hikey = key.Value;
        }

        if (midiNote < lokey || midiNote > hikey)
        {
            return false;
        }

        var lovel = region.GetInt(OpCodeType.LoVel)
                    ?? group.GetInt(OpCodeType.LoVel)
                    ?? masterOpcodes?.GetInt(OpCodeType.LoVel)
                    ?? 0;
        var hivel = region.GetInt(OpCodeType.HiVel)
                    ?? group.GetInt(OpCodeType.HiVel)
                    ?? masterOpcodes?.GetInt(OpCodeType.HiVel)
                    ?? 127;

        // Truncation makes velocity 1.0 map to 127 and 0.999 map to 126.
        var velInt = (int)(velocity * 127);

        if (velInt < lovel || velInt > hivel)
        {
            return false;
        }

        // The CC conditions are checked on the region and group opcode lists only.
        if (!CcConditionsMatch(region.Opcodes, ccDefaults))
        {
            return false;
        }

        if (!CcConditionsMatch(group.Opcodes, ccDefaults))
        {
            return false;
        }

        return true;
    }
}
