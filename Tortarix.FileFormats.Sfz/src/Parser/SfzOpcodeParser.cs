/*
 * Turns SFZ name=value strings into typed OpCode objects and checks their ranges. Parse reads each
 * entry once: CC modulation names, such as a trailing _onccN, _curveccN or _stepccN or the
 * gain_cc, ampeg_*cc and eqN_gaincc shorthands, go into a pending table keyed by base name. The
 * rest go through ParseBase, which drops ignored families, handles CC conditions, crossfades and
 * amp_velcurve entries, maps names with MapName and checks values with ValidateRange. A second
 * pass merges pending modifiers into the base opcode of the same name, creating one when needed.
 * Unknown names go to an optional set; malformed base values of known opcodes, and most
 * out-of-range ones, throw SfzParseException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using Tortarix.FileFormats.Sfz.DTO;


namespace Tortarix.FileFormats.Sfz.Parser
{
    /// <summary>
    /// Every member is static and the only shared data are the compiled, read-only patterns below,
    /// so one call to Parse leaves nothing behind for the next.
    /// </summary>
    internal static class SfzOpcodeParser
    {
        /// <summary>
        /// Matches a trailing _onccN, _curveccN or _stepccN on any name, case-insensitively; group
        /// 1 is the kind, group 2 the CC number, and the match index points at the underscore, so
        /// the text before it is the base name. Example: cutoff_oncc74 gives base cutoff, kind
        /// oncc, CC 74.
        /// </summary>
        private static readonly Regex CcSuffixPattern = new Regex(
            @"_(oncc|curvecc|stepcc)(\d+)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Whole-name match for loccN and hiccN, the CC conditions; it is anchored at both ends, so
        /// a name with extra text around it falls through to MapName instead.
        /// </summary>
        private static readonly Regex CcConditionPattern = new Regex(
            @"^(locc|hicc)(\d+)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Whole-name match for the four CC crossfade bounds, such as xfin_locc1; group 1 selects
        /// the OpCodeType in ParseBase and group 2 is the CC number.
        /// </summary>
        private static readonly Regex CcCrossfadePattern = new Regex(
            @"^(xfin_locc|xfin_hicc|xfout_locc|xfout_hicc)(\d+)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Shorthand gain_ccN, which Parse files as an oncc modifier of volume; it never hits
        /// CcSuffixPattern because _cc is not one of that pattern's suffix kinds.
        /// </summary>
        private static readonly Regex GainCcPattern = new Regex(
            @"^gain_cc(\d+)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Shorthand with no underscore before cc, e.g. ampeg_releasecc64, whose group 1
        /// (ampeg_release) becomes the base name and group 2 (64) the CC number.
        /// </summary>
        private static readonly Regex AmpegCcShorthandPattern = new Regex(
            @"^(ampeg_(?:attack|decay|sustain|release|hold))cc(\d+)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Shorthand for EQ bands 1 to 3: eq2_gaincc10 gives base eq2_gain and CC 10.
        /// </summary>
        private static readonly Regex EqGainCcPattern = new Regex(
            @"^(eq[123]_gain)cc(\d+)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Per-velocity amplitude entry amp_velcurve_N; group 1 is the velocity index,
        /// range-checked in ParseBase.
        /// </summary>
        private static readonly Regex AmpVelcurvePattern = new Regex(
            @"^amp_velcurve_(\d+)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns at most one OpCode per distinct name, compared case-insensitively; when a name
        /// repeats, the later base value replaces the earlier one, and CC modifiers are merged in
        /// afterwards whether they came before or after their base opcode. The collector, when
        /// given, receives lowercased names that neither map nor belong to a discarded family.
        /// </summary>
        public static IReadOnlyList<OpCode> Parse(
            IEnumerable<string> rawOpcodes,
            ISet<string>? unmappedCollector = null)
        {
            // name (case-insensitive) → single OpCode: CC-suffixed opcodes are merged into a
            // multi-value form for the same name
            Dictionary<string, OpCode> byName = new Dictionary<string, OpCode>(StringComparer.OrdinalIgnoreCase);

            // pending modifiers: name → list of (modType, ccNumber, value)
            Dictionary<string, List<(string modType, int ccNumber, float value)>> pending =
                new Dictionary<string, List<(string, int, float)>>(StringComparer.OrdinalIgnoreCase);

            foreach (string raw in rawOpcodes)
            {
                // Only the first '=' splits the entry, so a value may itself contain '='; entries
                // with no '=' at all are skipped without error or report.
                int eq = raw.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }

                // Both sides are trimmed, so surrounding spaces never reach the name lookups or
                // the value, sample paths included.
                string name = raw[..eq].Trim();
                string value = raw[(eq + 1)..].Trim();

                // Checked before the shorthand patterns: ampeg_attack_oncc1 is handled here with
                // base ampeg_attack, while ampeg_attackcc1 has no underscore before cc and falls
                // through to AmpegCcShorthandPattern below.
                Match ccMatch = CcSuffixPattern.Match(name);
                if (ccMatch.Success)
                {
                    // Everything before the matched underscore, in its original case; pending
                    // compares keys case-insensitively, so Cutoff_oncc1 and cutoff_oncc1 share one
                    // list.
                    string baseName = name[..ccMatch.Index];
                    // Lowercased so MergeModifiers can switch on exact strings even when the input
                    // was written as _ONCC.
                    string modType = ccMatch.Groups[1].Value.ToLowerInvariant();
                    // The group holds only digits, so parsing cannot fail on format; a digit run
                    // too long for int throws OverflowException.
                    int ccNumber = int.Parse(ccMatch.Groups[2].Value);
                    // A value that is not an invariant-culture float, such as 0,5, drops this
                    // modifier silently instead of throwing, unlike a malformed base value.
                    if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float pendingValue))
                    {
                        continue;
                    }

                    // The list is created on first use and every modifier for the base name is
                    // appended in input order, so MergeModifiers meets later duplicates last and
                    // keeps them.
                    if (!pending.TryGetValue(baseName, out List<(string, int, float)>? list))
                    {
                        pending[baseName] = list = new List<(string, int, float)>();
                    }

                    list.Add((modType, ccNumber, pendingValue));
                    continue;
                }

                // gain_ccN is stored as an oncc modifier of volume, so gain_cc7=-6 adds (oncc, 7,
                // -6) to the volume list; if no volume= entry appears, the second pass creates a
                // volume opcode at 0.
                Match gainCcMatch = GainCcPattern.Match(name);
                if (gainCcMatch.Success)
                {
                    int ccNumber = int.Parse(gainCcMatch.Groups[1].Value);
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float pendingValue))
                    {
                        if (!pending.TryGetValue("volume", out List<(string, int, float)>? list))
                        {
                            pending["volume"] = list = new List<(string, int, float)>();
                        }

                        list.Add(("oncc", ccNumber, pendingValue));
                    }

                    continue;
                }

                // Filed the same way as gain_ccN, but under the captured ampeg_* name; these
                // shorthands only ever produce oncc entries.
                Match ampegCcMatch = AmpegCcShorthandPattern.Match(name);
                if (ampegCcMatch.Success)
                {
                    string baseName = ampegCcMatch.Groups[1].Value;
                    int ccNumber = int.Parse(ampegCcMatch.Groups[2].Value);
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float pendingValue))
                    {
                        if (!pending.TryGetValue(baseName, out List<(string, int, float)>? list))
                        {
                            pending[baseName] = list = new List<(string, int, float)>();
                        }

                        list.Add(("oncc", ccNumber, pendingValue));
                    }

                    continue;
                }

                // Same filing for eq1_gain to eq3_gain; an unparsable value is dropped, and
                // continue still consumes the name, so it never reaches ParseBase.
                Match eqGainCcMatch = EqGainCcPattern.Match(name);
                if (eqGainCcMatch.Success)
                {
                    string baseName = eqGainCcMatch.Groups[1].Value;
                    int ccNumber = int.Parse(eqGainCcMatch.Groups[2].Value);
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float pendingValue))
                    {
                        if (!pending.TryGetValue(baseName, out List<(string, int, float)>? list))
                        {
                            pending[baseName] = list = new List<(string, int, float)>();
                        }

                        list.Add(("oncc", ccNumber, pendingValue));
                    }

                    continue;
                }

                // Base opcode
                OpCode? parsed = ParseBase(name, value, unmappedCollector);
                // ParseBase returns null for discarded families and unmapped names; those leave
                // byName untouched, so an earlier valid entry under the same name survives.
                if (parsed is not null)
                {
                    // Keyed by the name as written, case aside, not by OpCodeType.
                    byName[name] = parsed;
                }
            }

            // Apply pending CC modifiers
            foreach ((string name, List<(string modType, int ccNumber, float value)> mods) in pending)
            {
                // This pass runs only after every raw entry is read, which is what lets a modifier
                // written before its base opcode still attach to it.
                if (!byName.TryGetValue(name, out OpCode? existing))
                {
                    // CC modifiers without a base opcode: create a default one, or record the name as unmapped
                    OpCodeType? mapped = MapName(name);
                    // A modifier-only name that MapName does not know is reported and its
                    // modifiers are dropped; nothing is thrown.
                    if (mapped is null)
                    {
                        unmappedCollector?.Add(name.ToLowerInvariant());
                        continue;
                    }

                    // The synthesized base is a FloatOpCode that does not pass through
                    // ValidateRange, so its default value is used as is.
                    existing = new FloatOpCode(mapped.Value, DefaultBaseValue(mapped.Value));
                    byName[name] = existing;
                }

                // Replaces the stored opcode with a copy carrying the merged modifiers; for opcode
                // kinds other than FloatOpCode and IntOpCode the stored opcode comes back
                // unchanged.
                byName[name] = MergeModifiers(existing, mods);
            }

            // A new array of the dictionary's values is built on every call.
            return byName.Values.ToArray();
        }

        /// <summary>
        /// Default base value used when creating an OpCode for a name that appeared only in
        /// CC modifier suffixes (e.g. amp_veltrack_oncc17 without a bare amp_veltrack=).
        /// </summary>
        private static float DefaultBaseValue(OpCodeType type) => type switch
        {
            OpCodeType.AmpVeltrack => 100f,
            _ => 0f
        };

        // ── Opcode mapping ────────────────────────────────────────────────────

        private static OpCodeType? MapName(string name) => name.ToLowerInvariant() switch
        {
            "sample" => OpCodeType.Sample,
            "lokey" => OpCodeType.LoKey,
            "hikey" => OpCodeType.HiKey,
            "key" => OpCodeType.Key,
            "pitch_keycenter" => OpCodeType.PitchKeyCenter,
            "transpose" => OpCodeType.Transpose,
            "tune" => OpCodeType.Tune,
            "lovel" => OpCodeType.LoVel,
            "hivel" => OpCodeType.HiVel,
            "loprog" => OpCodeType.LoProg,
            "hiprog" => OpCodeType.HiProg,
            "volume" => OpCodeType.Volume,
            "amplitude" => OpCodeType.Amplitude,
            "pan" => OpCodeType.Pan,
            "amp_veltrack" => OpCodeType.AmpVeltrack,
            "ampeg_attack" => OpCodeType.AmpegAttack,
            "ampeg_decay" => OpCodeType.AmpegDecay,
            "ampeg_sustain" => OpCodeType.AmpegSustain,
            "ampeg_release" => OpCodeType.AmpegRelease,
            "offset" => OpCodeType.Offset,
            "end" => OpCodeType.End,
            "loop_mode" => OpCodeType.LoopMode,
            "loop_start" => OpCodeType.LoopStart,
            "loop_end" => OpCodeType.LoopEnd,
            "trigger" => OpCodeType.Trigger,
            "group" => OpCodeType.ExclusiveGroup,
            "off_by" => OpCodeType.OffBy,
            "off_mode" => OpCodeType.OffMode,
            "off_time" => OpCodeType.OffTime,
            "seq_length" => OpCodeType.SeqLength,
            "seq_position" => OpCodeType.SeqPosition,
            "lorand" => OpCodeType.LoRand,
            "hirand" => OpCodeType.HiRand,
            "amp_random" => OpCodeType.AmpRandom,
            // Metadata
            "global_label" => OpCodeType.GlobalLabel,
            "master_label" => OpCodeType.MasterLabel,
            "group_label" => OpCodeType.GroupLabel,
            "region_label" => OpCodeType.RegionLabel,
            "default_path" => OpCodeType.DefaultPath,
            // Header-level volumes
            "global_volume" => OpCodeType.GlobalVolume,
            "master_volume" => OpCodeType.MasterVolume,
            "group_volume" => OpCodeType.GroupVolume,
            // Key switching
            "sw_lokey" => OpCodeType.SwLoKey,
            "sw_hikey" => OpCodeType.SwHiKey,
            "sw_last" => OpCodeType.SwLast,
            "sw_default" => OpCodeType.SwDefault,
            "sw_label" => OpCodeType.SwLabel,
            // CC crossfades
            "xf_cccurve" => OpCodeType.XfCcCurve,
            "note_polyphony" => OpCodeType.NotePolyphony,
            "ampeg_hold" => OpCodeType.AmpegHold,
            "fil_type" or "filtype" => OpCodeType.FilType,
            "cutoff" => OpCodeType.Cutoff,
            "resonance" => OpCodeType.Resonance,
            "fil_keytrack" => OpCodeType.FilKeytrack,
            "fil_keycenter" => OpCodeType.FilKeycenter,
            "fil_veltrack" => OpCodeType.FilVeltrack,
            // Position / offset extras
            "pitch" => OpCodeType.Pitch,
            "offset_random" => OpCodeType.OffsetRandom,
            "rt_decay" => OpCodeType.RtDecay,
            // EQ bands
            "eq1_freq" => OpCodeType.Eq1Freq,
            "eq1_bw" => OpCodeType.Eq1Bw,
            "eq1_gain" => OpCodeType.Eq1Gain,
            "eq2_freq" => OpCodeType.Eq2Freq,
            "eq2_bw" => OpCodeType.Eq2Bw,
            "eq2_gain" => OpCodeType.Eq2Gain,
            "eq3_freq" => OpCodeType.Eq3Freq,
            "eq3_bw" => OpCodeType.Eq3Bw,
            "eq3_gain" => OpCodeType.Eq3Gain,
            // ampeg_vel2*
            "ampeg_vel2attack" => OpCodeType.AmpegVel2Attack,
            "ampeg_vel2decay" => OpCodeType.AmpegVel2Decay,
            // Amp keytrack / keycenter
            "amp_keytrack" => OpCodeType.AmpKeytrack,
            "amp_keycenter" => OpCodeType.AmpKeycenter,
            // Delay
            "delay" => OpCodeType.Delay,
            // Velocity crossfades
            "xfin_lovel" => OpCodeType.XfInLoVel,
            "xfin_hivel" => OpCodeType.XfInHiVel,
            "xfout_lovel" => OpCodeType.XfOutLoVel,
            "xfout_hivel" => OpCodeType.XfOutHiVel,
            // Pitch bend range
            "bend_up" => OpCodeType.BendUp,
            "bend_down" => OpCodeType.BendDown,
            // Pitch tracking / spread
            "pitch_keytrack" => OpCodeType.PitchKeytrack,
            "pitch_random" => OpCodeType.PitchRandom,
            "pitch_veltrack" => OpCodeType.PitchVeltrack,
            // Timing extras
            "delay_random" => OpCodeType.DelayRandom,
            "group_tune" => OpCodeType.GroupTune,
            // Sustain
            "sustain_cc" => OpCodeType.SustainCc,
            // Second filter
            "fil2_type" or "fil2type" => OpCodeType.Fil2Type,
            "cutoff2" => OpCodeType.Cutoff2,
            "resonance2" => OpCodeType.Resonance2,
            // Misc
            "width" => OpCodeType.Width,
            "ampeg_release_shape" => OpCodeType.AmpegReleaseShape,
            "ampeg_dynamic" => OpCodeType.AmpegDynamic,
            "fileg_depth" => OpCodeType.FilegDepth,
            "fil_random" => OpCodeType.FilterRandom,
            "global_tune" => OpCodeType.GlobalTune,
            "bend_smooth" => OpCodeType.BendSmooth,
            // A group's articulation switch: the number that selects it and the articulation's
            // name, read together by the audio part's articulation map.
            "cc" => OpCodeType.Cc,
            "label" => OpCodeType.Label,
            _ => null
        };

        // ── CC modifier merging ───────────────────────────────────────────────

        private static OpCode MergeModifiers(
            OpCode existing,
            List<(string modType, int ccNumber, float value)> mods)
        {
            // Group mods by CC number → build one CcModifier per unique CC number
            Dictionary<int, float> oncc = new Dictionary<int, float>();
            // CC numbers map to their last curvecc value, converted to int by truncation toward
            // zero, so curvecc1=2.9 stores 2.
            Dictionary<int, int> curvecc = new Dictionary<int, int>();
            // Step sizes stay float; as in the other two tables, a repeated CC number keeps the
            // last value seen.
            Dictionary<int, float> stepcc = new Dictionary<int, float>();

            foreach ((string modType, int ccNumber, float value) in mods)
            {
                // The kinds are the lowercase strings Parse produced; any other string would be
                // ignored by this switch.
                switch (modType)
                {
                    case "oncc":
                        oncc[ccNumber] = value;
                        break;
                    case "curvecc":
                        curvecc[ccNumber] = (int)value;
                        break;
                    case "stepcc":
                        stepcc[ccNumber] = value;
                        break;
                }
            }

            // One CcModifier per CC number that has an oncc entry; curvecc and stepcc values
            // attach only to a matching oncc number and are dropped otherwise. Example:
            // (oncc,1,0.5), (curvecc,1,2), (stepcc,3,4) yields a single modifier for CC 1 with
            // value 0.5, curve 2 and no step.
            List<CcModifier> modifiers = oncc
                .Select(kv => new CcModifier(
                    kv.Key,
                    kv.Value,
                    curvecc.TryGetValue(kv.Key, out int c) ? c : null,
                    stepcc.TryGetValue(kv.Key, out float s) ? s : null))
                .ToList();

            // Replace modifiers on the existing opcode
            OpCode result = existing switch
            {
                FloatOpCode { } flt => new FloatOpCode(flt.Type, flt.Value) { Modifiers = modifiers },
                IntOpCode { } integer => new IntOpCode(integer.Type, integer.Value) { Modifiers = modifiers },
                _ => existing
            };

            // The result is a new FloatOpCode or IntOpCode with the same type and value, whose
            // Modifiers list replaces whatever the existing one carried; any other kind, such as
            // StringOpCode, is returned as given and the modifiers are not kept.
            return result;
        }

        // ── Base opcode parser ────────────────────────────────────────────────

        private static OpCode? ParseBase(string name, string value, ISet<string>? unmappedCollector)
        {
            // Discard sub-lists and LFO/EG opcodes entirely
            string nameLower = name.ToLowerInvariant();
            // These families are dropped before any pattern or MapName lookup and are not reported
            // to the collector. fileg_depth is carved out so it reaches MapName, and the last test
            // drops any four-character name that starts with v followed by a digit.
            if (nameLower.StartsWith("set_cc") ||
                nameLower.StartsWith("set_hdcc") ||
                nameLower.StartsWith("label_cc") ||
                nameLower.StartsWith("pitchlfo_") ||
                nameLower.StartsWith("amplfo_") ||
                nameLower.StartsWith("fillfo_") ||
                nameLower.StartsWith("pitcheg_") ||
                nameLower.StartsWith("eg0") ||   // eg01_, eg03_, eg04_, eg06_, eg07_, eg0i_, etc.
                nameLower.StartsWith("eg1") ||
                nameLower.StartsWith("eg2") ||
                nameLower.StartsWith("eg3") ||
                nameLower.StartsWith("lfo0") ||  // lfo01_, lfo07_, etc.
                (nameLower.StartsWith("fileg_") && !nameLower.StartsWith("fileg_depth")) ||
                nameLower == "curve_index" ||
                (nameLower.Length == 4 && nameLower.StartsWith("v") && char.IsDigit(nameLower[1])))
            {
                // Null here tells Parse to skip the entry without storing it.
                return null;
            }

            // loccN/hiccN CC condition opcodes
            Match cc = CcConditionPattern.Match(name);
            if (cc.Success)
            {
                // Group 1 is compared lowercased because the pattern is case-insensitive, so HICC5
                // still yields HiCc.
                OpCodeType opType = cc.Groups[1].Value.ToLowerInvariant() == "locc" ? OpCodeType.LoCc : OpCodeType.HiCc;
                int ccNumber = int.Parse(cc.Groups[2].Value);
                // Integer style only: 64 passes, while 64.0 fails and throws rather than being
                // skipped.
                if (!TryParseInt(value, out int ccVal))
                {
                    throw new SfzParseException(
                        $"Failed to parse CC condition opcode '{name}={value}'. Value must be an integer.");
                }

                // ValidateRange checks only the value against 0 to 127, so locc1=200 throws.
                return ValidateRange(new CcConditionOpCode(opType, ccNumber, ccVal), name, value);
            }

            // xfin/xfout_locc/hiccN CC crossfade opcodes
            Match xfCc = CcCrossfadePattern.Match(name);
            if (xfCc.Success)
            {
                // The pattern admits only these four names and they are lowercased first, so the
                // throwing arm is reached only if the pattern and this switch stop agreeing.
                OpCodeType opType = xfCc.Groups[1].Value.ToLowerInvariant() switch
                {
                    "xfin_locc" => OpCodeType.XfInLoCc,
                    "xfin_hicc" => OpCodeType.XfInHiCc,
                    "xfout_locc" => OpCodeType.XfOutLoCc,
                    "xfout_hicc" => OpCodeType.XfOutHiCc,
                    _ => throw new InvalidOperationException("Unexpected crossfade prefix")
                };

                int ccNumber = int.Parse(xfCc.Groups[2].Value);
                // A non-integer crossfade value throws SfzParseException instead of being skipped.
                if (!TryParseInt(value, out int ccVal))
                {
                    throw new SfzParseException(
                        $"Failed to parse crossfade opcode '{name}={value}'. Value must be an integer.");
                }

                // Crossfade bounds reuse CcConditionOpCode, so the same 0 to 127 value check
                // applies to them.
                return ValidateRange(new CcConditionOpCode(opType, ccNumber, ccVal), name, value);
            }

            // amp_velcurve_<N> — per-velocity amplitude curve entry
            Match velcurveMatch = AmpVelcurvePattern.Match(name);
            if (velcurveMatch.Success)
            {
                // The index is digits only, so it is never negative: amp_velcurve_64 is index 64,
                // while amp_velcurve_200 throws below.
                int velIndex = int.Parse(velcurveMatch.Groups[1].Value);
                if (velIndex is < 0 or > 127)
                {
                    throw new SfzParseException(
                        $"'{name}={value}': amp_velcurve velocity index must be 0–127.");
                }

                // Float with invariant culture, so 0.5 parses and 0,5 throws.
                if (!TryParseFloat(value, out float gain))
                {
                    throw new SfzParseException(
                        $"Failed to parse amp_velcurve opcode '{name}={value}'. Value must be a float.");
                }

                // Gain must lie in 0 to 1 inclusive: amp_velcurve_64=0.5 gives
                // AmpVelcurveOpCode(64, 0.5), while 1.2 throws; this branch returns without
                // calling ValidateRange.
                return gain is < 0f or > 1f
                    ? throw new SfzParseException($"'{name}={value}': amp_velcurve gain must be 0.0–1.0.")
                    : (OpCode)new AmpVelcurveOpCode(velIndex, gain);
            }

            // Known string-typed opcodes handled specially
            OpCodeType? mapped = MapName(name);
            // A name that passed the discard list and the patterns but is not in MapName is
            // reported lowercased and skipped, never thrown.
            if (mapped is null)
            {
                unmappedCollector?.Add(name.ToLowerInvariant());
                return null;
            }

            // Keyword opcodes go to their own parsers, which return null for unknown keywords;
            // text opcodes keep the trimmed value as is; note opcodes go through SfzNoteParser;
            // everything else tries int first and then float, so 12 becomes an IntOpCode, 12.5 a
            // FloatOpCode and abc null.
            OpCode? result = mapped switch
            {
                OpCodeType.LoopMode => ParseLoopMode(value),
                OpCodeType.Trigger => ParseTrigger(value),
                OpCodeType.OffMode => ParseOffMode(value),
                OpCodeType.XfCcCurve => ParseXfCcCurve(value),
                OpCodeType.FilType or OpCodeType.Fil2Type => ParseFilType(value, mapped.Value),
                OpCodeType.Sample or OpCodeType.GlobalLabel or OpCodeType.MasterLabel or
                    OpCodeType.GroupLabel or OpCodeType.RegionLabel or OpCodeType.DefaultPath or
                    OpCodeType.SwLabel or OpCodeType.Label => new StringOpCode(mapped.Value, value),
                // Note-valued opcodes: accept numeric or note-name (e.g. C4, Bb4, C#-1)
                OpCodeType.LoKey or OpCodeType.HiKey or OpCodeType.Key or OpCodeType.PitchKeyCenter or
                    OpCodeType.SwLoKey or OpCodeType.SwHiKey or OpCodeType.SwLast or OpCodeType.SwDefault or
                    OpCodeType.FilKeycenter or OpCodeType.AmpKeycenter
                    => SfzNoteParser.TryParse(value, out int noteVal) ? new IntOpCode(mapped.Value, noteVal) : null,
                _ => TryParseInt(value, out int intVal)
                    ? new IntOpCode(mapped.Value, intVal)
                    : TryParseFloat(value, out float floatVal)
                        ? new FloatOpCode(mapped.Value, floatVal)
                        : null
            };

            // Null means the name is known but its value format is not, which throws; otherwise
            // the opcode goes through ValidateRange, which may throw or, for fil_veltrack, clamp.
            return result is null
                ? throw new SfzParseException(
                    $"Failed to parse known opcode '{name}={value}' (type={mapped}). " +
                    "This indicates a gap in the parser — the opcode is mapped but the value format is unhandled.")
                : ValidateRange(result, name, value);
        }

        /// <summary>
        /// The value is lowercased, so LPF_2P and lpf_2p both give Lpf2p; the type argument lets
        /// fil2_type reuse this table, and any other keyword returns null, which ParseBase turns
        /// into an exception.
        /// </summary>
        private static FilTypeOpCode? ParseFilType(string value, OpCodeType type = OpCodeType.FilType) => value.ToLowerInvariant() switch
        {
            "lpf_2p" => new FilTypeOpCode(SfzFilterType.Lpf2p, type),
            "lpf_1p" => new FilTypeOpCode(SfzFilterType.Lpf1p, type),
            "hpf_2p" => new FilTypeOpCode(SfzFilterType.Hpf2p, type),
            "hpf_1p" => new FilTypeOpCode(SfzFilterType.Hpf1p, type),
            "bpf_2p" => new FilTypeOpCode(SfzFilterType.Bpf2p, type),
            "brf_2p" => new FilTypeOpCode(SfzFilterType.Brf2p, type),
            _ => null
        };

        /// <summary>
        /// Case-insensitive keyword lookup; an unknown loop mode returns null and makes ParseBase
        /// throw.
        /// </summary>
        private static LoopModeOpCode? ParseLoopMode(string value) => value.ToLowerInvariant() switch
        {
            "no_loop" => new LoopModeOpCode(LoopMode.NoLoop),
            "loop_continuous" => new LoopModeOpCode(LoopMode.LoopContinuous),
            "loop_sustain" => new LoopModeOpCode(LoopMode.LoopSustain),
            "one_shot" => new LoopModeOpCode(LoopMode.OneShot),
            _ => null
        };

        /// <summary>
        /// Same scheme for off_mode: fast, normal or time, otherwise null.
        /// </summary>
        private static OffModeOpCode? ParseOffMode(string value) => value.ToLowerInvariant() switch
        {
            "fast" => new OffModeOpCode(OffMode.Fast),
            "normal" => new OffModeOpCode(OffMode.Normal),
            "time" => new OffModeOpCode(OffMode.Time),
            _ => null
        };

        /// <summary>
        /// Same scheme for trigger; an unrecognized keyword returns null.
        /// </summary>
        private static TriggerOpCode? ParseTrigger(string value) => value.ToLowerInvariant() switch
        {
            "attack" => new TriggerOpCode(Trigger.Attack),
            "release" => new TriggerOpCode(Trigger.Release),
            "release_key" => new TriggerOpCode(Trigger.ReleaseKey),
            "first" => new TriggerOpCode(Trigger.First),
            "legato" => new TriggerOpCode(Trigger.Legato),
            _ => null
        };

        /// <summary>
        /// Only gain and power are recognized for xf_cccurve; anything else returns null.
        /// </summary>
        private static XfCcCurveOpCode? ParseXfCcCurve(string value) => value.ToLowerInvariant() switch
        {
            "gain" => new XfCcCurveOpCode(XfCcCurveType.Gain),
            "power" => new XfCcCurveOpCode(XfCcCurveType.Power),
            _ => null
        };

        // ── Helpers ───────────────────────────────────────────────────────────

        private static bool TryParseFloat(string value, out float result) => float.TryParse(
            value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);

        /// <summary>
        /// Integer style allows surrounding white space and a leading sign but no decimal point or
        /// thousands separator, so -1 parses and 1.0 does not, which sends 1.0 on to TryParseFloat
        /// in ParseBase's fallback.
        /// </summary>
        private static bool TryParseInt(string value, out int result) => int.TryParse(
            value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);

        /// <summary>
        /// Validates the decoded value against the SFZ spec range for this opcode.
        /// Throws <see cref="SfzParseException"/> on violation; returns the opcode unchanged otherwise.
        /// Unknown opcode types pass through without a range check.
        /// </summary>
        private static OpCode ValidateRange(OpCode opcode, string name, string rawValue)
        {
            // Cases are tested top to bottom and the first match wins; each case matches only when
            // the value lies outside its inclusive range, so boundary values such as pan=100 or
            // lovel=0 fall through to default. Because ParseBase makes integral text an IntOpCode
            // and other numbers a FloatOpCode, a type needs a case for each kind to cover both
            // spellings, as Tune and Pan have.
            switch (opcode)
            {
                // Note opcodes accept -1 as well as 0 to 127; the value checked is the number
                // SfzNoteParser produced.
                case IntOpCode { Type: OpCodeType.LoKey, Value: < -1 or > 127 }:
                case IntOpCode { Type: OpCodeType.HiKey, Value: < -1 or > 127 }:
                case IntOpCode { Type: OpCodeType.Key, Value: < -1 or > 127 }:
                case IntOpCode { Type: OpCodeType.PitchKeyCenter, Value: < -1 or > 127 }:
                case IntOpCode { Type: OpCodeType.SwLoKey or OpCodeType.SwHiKey
                    or OpCodeType.SwLast or OpCodeType.SwDefault, Value: < -1 or > 127 }:
                    throw new SfzParseException($"'{name}={rawValue}': MIDI note must be -1–127.");

                case IntOpCode { Type: OpCodeType.LoVel, Value: < 0 or > 127 }:
                case IntOpCode { Type: OpCodeType.HiVel, Value: < 0 or > 127 }:
                    throw new SfzParseException($"'{name}={rawValue}': velocity must be 0–127.");

                case IntOpCode { Type: OpCodeType.LoProg, Value: < 0 or > 127 }:
                case IntOpCode { Type: OpCodeType.HiProg, Value: < 0 or > 127 }:
                    throw new SfzParseException($"'{name}={rawValue}': MIDI program must be 0–127.");

                case IntOpCode { Type: OpCodeType.Transpose, Value: < -127 or > 127 }:
                    throw new SfzParseException($"'{name}={rawValue}': transpose must be -127–127.");

                case IntOpCode { Type: OpCodeType.Tune, Value: < -2400 or > 2400 }:
                case FloatOpCode { Type: OpCodeType.Tune, Value: < -2400 or > 2400 }:
                    throw new SfzParseException($"'{name}={rawValue}': tune must be -2400–2400 cents.");

                case IntOpCode { Type: OpCodeType.SeqLength, Value: < 0 }:
                    throw new SfzParseException($"'{name}={rawValue}': seq_length must be ≥ 0.");
                // seq_length may be 0, but seq_position starts at 1.
                case IntOpCode { Type: OpCodeType.SeqPosition, Value: < 1 }:
                    throw new SfzParseException($"'{name}={rawValue}': seq_position must be ≥ 1.");

                case IntOpCode { Type: OpCodeType.LoopStart or OpCodeType.LoopEnd
                    or OpCodeType.Offset or OpCodeType.OffsetRandom, Value: < 0 }:
                    throw new SfzParseException($"'{name}={rawValue}': must be ≥ 0.");
                // end alone admits -1, where the position opcodes above require at least 0.
                case IntOpCode { Type: OpCodeType.End, Value: < -1 }:
                    throw new SfzParseException($"'{name}={rawValue}': end must be ≥ -1 (-1 = no playback).");

                case FloatOpCode { Type: OpCodeType.Pan, Value: < -100 or > 100 }:
                case IntOpCode { Type: OpCodeType.Pan, Value: < -100 or > 100 }:
                    throw new SfzParseException($"'{name}={rawValue}': pan must be -100–100.");

                // Covers volume and master_volume in both number forms, inclusive of ±144 dB, so
                // volume=-144 passes and -144.5 throws.
                case FloatOpCode { Type: OpCodeType.Volume or OpCodeType.MasterVolume,
                                   Value: < -144 or > 144 }:
                case IntOpCode { Type: OpCodeType.Volume or OpCodeType.MasterVolume,
                                   Value: < -144 or > 144 }:
                    throw new SfzParseException($"'{name}={rawValue}': volume must be -144–144 dB.");

                case FloatOpCode { Type: OpCodeType.AmpVeltrack, Value: < -100 or > 100 }:
                case IntOpCode { Type: OpCodeType.AmpVeltrack, Value: < -100 or > 100 }:
                    throw new SfzParseException($"'{name}={rawValue}': amp_veltrack must be -100–100.");

                // The envelope time stages share one 0 to 100 second rule; ampeg_hold is a
                // separate case with the same bounds and message.
                case FloatOpCode { Type: OpCodeType.AmpegAttack or OpCodeType.AmpegDecay or
                                         OpCodeType.AmpegRelease or OpCodeType.OffTime,
                                   Value: < 0 or > 100 }:
                case FloatOpCode { Type: OpCodeType.AmpegHold, Value: < 0 or > 100 }:
                    throw new SfzParseException($"'{name}={rawValue}': must be 0–100 seconds.");

                case IntOpCode { Type: OpCodeType.NotePolyphony, Value: < 1 }:
                    throw new SfzParseException($"'{name}={rawValue}': note_polyphony must be ≥ 1.");

                case FloatOpCode { Type: OpCodeType.AmpegSustain, Value: < 0 or > 100 }:
                    throw new SfzParseException($"'{name}={rawValue}': ampeg_sustain must be 0–100%.");

                case FloatOpCode { Type: OpCodeType.LoRand or OpCodeType.HiRand,
                                   Value: < 0f or > 1f }:
                    throw new SfzParseException($"'{name}={rawValue}': random range must be 0.0–1.0.");

                // Applies to every CcConditionOpCode, so the locc/hicc conditions and the
                // xfin/xfout crossfade bounds must all carry values 0 to 127.
                case CcConditionOpCode { Value: < 0 or > 127 }:
                    throw new SfzParseException($"'{name}={rawValue}': CC value must be 0–127.");

                case FloatOpCode { Type: OpCodeType.Resonance, Value: < 0 or > 40 }:
                    throw new SfzParseException($"'{name}={rawValue}': resonance must be 0–40 dB.");
                case FloatOpCode { Type: OpCodeType.Cutoff, Value: < 0 }:
                    throw new SfzParseException($"'{name}={rawValue}': cutoff must be ≥ 0 Hz.");
                case IntOpCode { Type: OpCodeType.Cutoff, Value: < 0 }:
                    throw new SfzParseException($"'{name}={rawValue}': cutoff must be ≥ 0 Hz.");
                case IntOpCode { Type: OpCodeType.FilKeycenter, Value: < 0 or > 127 }:
                    throw new SfzParseException($"'{name}={rawValue}': fil_keycenter must be 0–127.");
                case IntOpCode { Type: OpCodeType.FilKeytrack, Value: < -1200 or > 1200 }:
                    throw new SfzParseException($"'{name}={rawValue}': fil_keytrack must be -1200–1200.");
                // fil_veltrack is the one case that corrects rather than throws: a value outside
                // ±9600 is clamped in a record copy, so fil_veltrack=12000 becomes 9600 and -10000
                // becomes -9600.
                case IntOpCode { Type: OpCodeType.FilVeltrack, Value: < -9600 or > 9600 } ivt:
                    return ivt with { Value = Math.Clamp(ivt.Value, -9600, 9600) };
                case FloatOpCode { Type: OpCodeType.RtDecay, Value: < 0f }:
                    throw new SfzParseException($"'{name}={rawValue}': rt_decay must be ≥ 0.");
                case IntOpCode { Type: OpCodeType.RtDecay, Value: < 0 }:
                    throw new SfzParseException($"'{name}={rawValue}': rt_decay must be ≥ 0.");

                // EQ frequency bounds are checked in both number forms, so eq1_freq=30000 and
                // 30000.0 both pass, and 30001 throws.
                case FloatOpCode { Type: OpCodeType.Eq1Freq or OpCodeType.Eq2Freq or OpCodeType.Eq3Freq,
                                   Value: < 0f or > 30000f }:
                    throw new SfzParseException($"'{name}={rawValue}': eqN_freq must be 0–30000 Hz.");
                case IntOpCode { Type: OpCodeType.Eq1Freq or OpCodeType.Eq2Freq or OpCodeType.Eq3Freq,
                                   Value: < 0 or > 30000 }:
                    throw new SfzParseException($"'{name}={rawValue}': eqN_freq must be 0–30000 Hz.");
                // The bandwidth bounds apply to the float form: eq1_bw=0.0005 and eq1_bw=4.5 both
                // throw.
                case FloatOpCode { Type: OpCodeType.Eq1Bw or OpCodeType.Eq2Bw or OpCodeType.Eq3Bw,
                                   Value: < 0.001f or > 4f }:
                    throw new SfzParseException($"'{name}={rawValue}': eqN_bw must be 0.001–4 octaves.");
                case FloatOpCode { Type: OpCodeType.Eq1Gain or OpCodeType.Eq2Gain or OpCodeType.Eq3Gain,
                                   Value: < -96f or > 24f }:
                    throw new SfzParseException($"'{name}={rawValue}': eqN_gain must be -96–24 dB.");
                case IntOpCode { Type: OpCodeType.Eq1Gain or OpCodeType.Eq2Gain or OpCodeType.Eq3Gain,
                                   Value: < -96 or > 24 }:
                    throw new SfzParseException($"'{name}={rawValue}': eqN_gain must be -96–24 dB.");

                case FloatOpCode { Type: OpCodeType.AmpegVel2Attack or OpCodeType.AmpegVel2Decay,
                                   Value: < -100f or > 100f }:
                    throw new SfzParseException($"'{name}={rawValue}': must be -100–100 seconds.");
                case IntOpCode { Type: OpCodeType.AmpegVel2Attack or OpCodeType.AmpegVel2Decay,
                                   Value: < -100 or > 100 }:
                    throw new SfzParseException($"'{name}={rawValue}': must be -100–100 seconds.");

                case IntOpCode { Type: OpCodeType.AmpKeycenter,
                                   Value: < 0 or > 127 }:
                    throw new SfzParseException($"'{name}={rawValue}': amp_keycenter must be 0–127.");

                case FloatOpCode { Type: OpCodeType.Delay, Value: < 0f }:
                    throw new SfzParseException($"'{name}={rawValue}': delay must be ≥ 0 seconds.");

                case IntOpCode { Type: OpCodeType.XfInLoVel or OpCodeType.XfInHiVel
                    or OpCodeType.XfOutLoVel or OpCodeType.XfOutHiVel,
                                   Value: < 0 or > 127 }:
                    throw new SfzParseException($"'{name}={rawValue}': velocity crossfade must be 0–127.");

                case IntOpCode { Type: OpCodeType.BendUp or OpCodeType.BendDown,
                                   Value: < -9600 or > 9600 }:
                    throw new SfzParseException($"'{name}={rawValue}': bend range must be -9600–9600 cents.");

                case FloatOpCode { Type: OpCodeType.DelayRandom, Value: < 0f }:
                    throw new SfzParseException($"'{name}={rawValue}': delay_random must be ≥ 0 seconds.");

                case IntOpCode { Type: OpCodeType.SustainCc,
                                   Value: < 0 or > 127 }:
                    throw new SfzParseException($"'{name}={rawValue}': sustain_cc must be 0–127.");

                case FloatOpCode { Type: OpCodeType.Cutoff2, Value: < 0f }:
                    throw new SfzParseException($"'{name}={rawValue}': cutoff2 must be ≥ 0 Hz.");
                case IntOpCode { Type: OpCodeType.Cutoff2, Value: < 0 }:
                    throw new SfzParseException($"'{name}={rawValue}': cutoff2 must be ≥ 0 Hz.");
                case FloatOpCode { Type: OpCodeType.Resonance2,
                                   Value: < 0f or > 40f }:
                    throw new SfzParseException($"'{name}={rawValue}': resonance2 must be 0–40 dB.");

                case IntOpCode { Type: OpCodeType.FilegDepth,
                                   Value: < -12000 or > 12000 }:
                    throw new SfzParseException($"'{name}={rawValue}': fileg_depth must be -12000–12000 cents.");
                case FloatOpCode { Type: OpCodeType.FilegDepth,
                                   Value: < -12000f or > 12000f }:
                    throw new SfzParseException($"'{name}={rawValue}': fileg_depth must be -12000–12000 cents.");

                case IntOpCode { Type: OpCodeType.Width, Value: < -200 or > 200 }:
                    throw new SfzParseException($"'{name}={rawValue}': width must be -200–200.");

                // Any opcode not matched above, whether its value is in range or its type has no
                // rule, is returned unchanged.
                default:
                    return opcode;
            }
        }
    }
}
