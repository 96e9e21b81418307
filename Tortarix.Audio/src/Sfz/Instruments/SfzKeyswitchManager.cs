/*
 * Holds the active keyswitch note for each instrument id, with -1 meaning no keyswitch is active.
 * The first query falls back to the file's sw_default, and that value is cached.
 * TryHandleKeyswitch switches the active note, and KeyswitchMatches uses it to decide which groups
 * may sound.
 */
using System.Collections.Concurrent;
using Tortarix.Audio.Sfz.Cache;
using Tortarix.Audio.Sfz.Opcodes;
using Tortarix.FileFormats.Sfz.DTO;

namespace Tortarix.Audio.Sfz.Instruments;

internal sealed class SfzKeyswitchManager
{
    private readonly ConcurrentDictionary<string, int> _keyswitchState = new();

    public int GetCurrentKeyswitch(string instrumentId, SfzFile sfz)
    {
        if (_keyswitchState.TryGetValue(instrumentId, out var active))
            return active;

        // Uses the first sw_default found in AllGroups order. A result of -1 is not cached, so
        // files without sw_default are rescanned on every call.
        foreach (var pi in SfzFileCache.AllGroups(sfz))
        {
            var ks = SfzOpcodeReader.GetInt(pi, OpCodeType.SwDefault);
            if (!ks.HasValue) continue;
            _keyswitchState[instrumentId] = ks.Value;
            return ks.Value;
        }

        return -1;
    }

    public static (int? Lo, int? Hi) GetKeyswitchRange(SfzFile sfz)
    {
        foreach (var group in SfzFileCache.AllGroups(sfz))
        {
            // The high key comes from the same group as the first sw_lokey and may be null.
            var lo = SfzOpcodeReader.GetInt(group, OpCodeType.SwLoKey);
            if (lo.HasValue)
                return (lo, SfzOpcodeReader.GetInt(group, OpCodeType.SwHiKey));
        }

        return (null, null);
    }

    public static bool KeyswitchMatches(SfzGroup group, IReadOnlyList<OpCode>? masterOpcodes, int currentKeyswitch)
    {
        // A group's own sw_last overrides its master's sw_last.
        var value = SfzOpcodeReader.GetInt(group, OpCodeType.SwLast)
                    ?? (masterOpcodes == null ? (int?)null : SfzOpcodeReader.GetInt(masterOpcodes, OpCodeType.SwLast));

        // Groups without any sw_last only sound while no keyswitch is active. For example, with
        // current 36, a group with sw_last 36 matches and a group without sw_last does not.
        return value.HasValue ? value.Value == currentKeyswitch : currentKeyswitch < 0;
    }

    public void SetKeyswitch(string instrumentId, int keyswitchNote)
    {
        _keyswitchState[instrumentId] = keyswitchNote;
    }

    public bool TryHandleKeyswitch(string instrumentId, SfzFile sfz, int midiNote)
    {
        var (lo, hi) = GetKeyswitchRange(sfz);
        if (!lo.HasValue) return false;

        // A missing sw_hikey means 127, so with lo 24 a note of 60 passes this check.
        if (midiNote < lo.Value || midiNote > (hi ?? 127)) return false;
        if (!IsDefinedKeyswitch(sfz, midiNote)) return false;

        _keyswitchState[instrumentId] = midiNote;
        return true;
    }

    private static bool IsDefinedKeyswitch(SfzFile sfz, int midiNote)
    {
        foreach (var g in SfzFileCache.AllGroups(sfz))
        {
            if (SfzOpcodeReader.GetInt(g, OpCodeType.SwLast) == midiNote) return true;
        }

        // Master opcodes are checked separately, because AllGroups only yields groups.
        foreach (var m in sfz.Masters)
        {
            if (SfzOpcodeReader.GetInt(m.Opcodes, OpCodeType.SwLast) == midiNote) return true;
        }

        return false;
    }
}
