/*
 * Turns an SFZ file path into an SfzFile by running the preprocessor, then the tokenizer, then a
 * single pass over the tokens in BuildFile. Opcode tokens pile up until the next header, and then
 * the local FlushCurrentHeader parses them and files them under control, a global, a master, a
 * group or a region. Groups and masters stay in mutable builders while regions and groups are
 * appended, and become DTOs only after the last token. A single case-insensitive set is passed to
 * every SfzOpcodeParser.Parse call and returned as UnmappedOpcodes.
 */
using Tortarix.FileFormats.Sfz.DTO;
using Tortarix.FileFormats.Sfz.Parser;

namespace Tortarix.FileFormats.Sfz;

public sealed class SfzParser
{
    private readonly SfzPreprocessor _preprocessor = new();

    /// <summary>
    /// Runs the stages strictly in sequence. BuildFile throws SfzParseException for an unknown
    /// header or an inverted lo/hi pair.
    /// </summary>
    public SfzFile Parse(
        string filePath,
        IReadOnlyDictionary<string, string>? initialDefines = null
    )
    {
        var processed = _preprocessor.Process(filePath, initialDefines);
        var tokens = SfzTokenizer.Tokenize(processed);
        return BuildFile(filePath, tokens);
    }

    // ── Session state ─────────────────────────────────────────────────────────

    private sealed class GroupBuilder
    {
        public string? Label { get; init; }
        public string? DefaultPath { get; init; }
        public IReadOnlyList<OpCode> Opcodes { get; init; } = [];
        /// <summary>
        /// This is the only member that changes after creation. Regions are appended until a
        /// following group, master, global or the end of the file flushes the builder.
        /// </summary>
        public List<SfzRegion> Regions { get; } = [];

        /// <summary>
        /// Build hands over the Regions list reference itself, not a copy.
        /// </summary>
        public SfzGroup Build() =>
            new()
            {
                Label = Label,
                DefaultPath = DefaultPath,
                Opcodes = Opcodes,
                Regions = Regions,
            };
    }

    private sealed class MasterBuilder
    {
        public string? Label { get; init; }
        public int? LoProg { get; init; }
        public int? HiProg { get; init; }
        public IReadOnlyList<OpCode> Opcodes { get; init; } = [];
        public List<string> IncludedFiles { get; } = [];
        /// <summary>
        /// Filled by FlushCurrentGroup while this master is current. These builders are built only
        /// when the master itself is built.
        /// </summary>
        public List<GroupBuilder> Groups { get; } = [];

        public SfzMaster Build() =>
            new()
            {
                Label = Label,
                LoProg = LoProg,
                HiProg = HiProg,
                Opcodes = Opcodes,
                IncludedFiles = IncludedFiles,
                Groups = Groups.Select(g => g.Build()).ToList(),
            };
    }

    // ── Core ──────────────────────────────────────────────────────────────────

    private static SfzFile BuildFile(string filePath, IReadOnlyList<SfzToken> tokens)
    {
        SfzControl? control = null;
        var globals = new List<SfzGlobal>();
        var masterBuilders = new List<MasterBuilder>();
        var topGroupBuilders = new List<GroupBuilder>(); // <group> outside any master
        // Shared by every section, so each unmapped opcode name appears once however often it
        // occurs.
        var unmapped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Null until the first header token. FlushCurrentHeader returns early while it is null.
        string? currentHeader = null;
        var pendingOpcodes = new List<string>();

        // A group is assigned to the master that is current when the group is flushed, not when it
        // is created.
        MasterBuilder? currentMaster = null;
        GroupBuilder? currentGroup = null;

        // Active global's opcodes, providing inheritance fallback for groups.
        IReadOnlyList<OpCode> activeGlobalOpcodes = [];

        // Label used when the next <master> header appears.
        // A <global> propagates its master_label down to the following <master>.
        string? pendingMasterLabel = null;

        // Callers must flush the group before replacing currentMaster, or the group would be filed
        // under the wrong master. The global and master cases both do this first.
        void FlushCurrentGroup()
        {
            if (currentGroup is null)
                return;
            if (currentMaster is not null)
                currentMaster.Groups.Add(currentGroup);
            else
                topGroupBuilders.Add(currentGroup);
            currentGroup = null;
        }

        void FlushCurrentMaster()
        {
            if (currentMaster is null)
                return;
            masterBuilders.Add(currentMaster); // Build() deferred to end of file
            currentMaster = null;
        }

        void FlushCurrentHeader()
        {
            // This returns without clearing pendingOpcodes. Opcodes that appear before the first
            // header are therefore parsed together with the first section's opcodes.
            if (currentHeader is null)
                return;

            // CC range metadata is only meaningful inside <control>. Parse it
            // directly from raw text here (rather than via SfzOpcodeParser) so
            // the parameterised CC opcode families do not need dedicated enum
            // slots in OpCodeType.
            var ccDefaults = currentHeader == "control" ? ParseCcDefaults(pendingOpcodes) : null;
            var ccLabels = currentHeader == "control" ? ParseCcLabels(pendingOpcodes) : null;

            var opcodes = SfzOpcodeParser.Parse(pendingOpcodes, unmapped);
            // The list is reused for the next section. This is why the CC helpers read the raw
            // strings before this point.
            pendingOpcodes.Clear();

            // Detect master_label early — before switch, so <global> can grab it.
            var masterLabel = GetString(opcodes, OpCodeType.MasterLabel);
            // Every section type reaches this line. A <group> with master_label=X followed by a
            // <master> without a label gives that master the label X.
            if (masterLabel is not null)
                pendingMasterLabel = masterLabel;

            switch (currentHeader)
            {
                case "control":
                    var defaultPath = opcodes
                        .OfType<StringOpCode>()
                        .FirstOrDefault(o => o.Type == OpCodeType.DefaultPath)
                        ?.Value;
                    // A later <control> replaces the earlier one entirely, except that DefaultPath
                    // keeps the previous value when the new section has none.
                    control = new SfzControl
                    {
                        DefaultPath = defaultPath ?? control?.DefaultPath,
                        Opcodes = opcodes,
                        CcDefaults = ccDefaults ?? [],
                        CcLabels = ccLabels ?? [],
                    };
                    break;

                case "global":
                    // A global closes the open group and master, so regions that follow cannot
                    // join them.
                    FlushCurrentGroup();
                    FlushCurrentMaster();
                    var globalLabel = GetString(opcodes, OpCodeType.GlobalLabel);
                    globals.Add(new SfzGlobal { Label = globalLabel, Opcodes = opcodes });
                    // This replaces the previous global's opcodes rather than merging with them.
                    // The next line sets pendingMasterLabel to null when this global has no
                    // master_label, which discards a label picked up from an earlier section.
                    activeGlobalOpcodes = opcodes
                        .Where(o => !NotInheritedFromGlobal.Contains(o.Type))
                        .ToList();
                    // global carries master_label (it always comes before a master)
                    pendingMasterLabel = GetString(opcodes, OpCodeType.MasterLabel);
                    break;

                case "master":
                    FlushCurrentGroup();
                    FlushCurrentMaster();
                    var masterLabelVal = GetString(opcodes, OpCodeType.MasterLabel);
                    if (masterLabelVal is not null)
                        pendingMasterLabel = masterLabelVal; // master's own label overrides a global master_label
                    // Master opcodes are stored as written and are not merged with the active
                    // global's opcodes.
                    currentMaster = new MasterBuilder
                    {
                        Label = pendingMasterLabel,
                        LoProg = GetInt(opcodes, OpCodeType.LoProg),
                        HiProg = GetInt(opcodes, OpCodeType.HiProg),
                        Opcodes = opcodes,
                    };
                    // The label belongs to this master only; a later master without one gets none.
                    pendingMasterLabel = null;
                    break;

                case "group":
                    FlushCurrentGroup();
                    // Validation sees only the group's own opcodes. A lokey from the group is
                    // therefore not compared with a hikey inherited from the global.
                    ValidateRangePairs(opcodes, filePath);

                    // SFZ inheritance: when a <group> redefines any opcode that
                    // also exists in the active <global>, the global's version
                    // is dropped entirely. Matching is by opcode type.
                    var groupDefinedTypes = opcodes.Select(o => o.Type).ToHashSet();

                    // Inherited opcodes come first, followed by the group's own. For example, a
                    // global with lokey=10 and hikey=20 and a group with lokey=30 produce [hikey
                    // 20, lokey 30]. Global duplicates of a type the group does not define are all
                    // kept.
                    var merged = activeGlobalOpcodes
                        .Where(o => !groupDefinedTypes.Contains(o.Type))
                        .Concat(opcodes)
                        .ToList();

                    // DefaultPath is copied from the control section seen so far. A <control> that
                    // appears later does not update groups that already exist.
                    currentGroup = new GroupBuilder
                    {
                        Label = GetString(opcodes, OpCodeType.GroupLabel),
                        DefaultPath = control?.DefaultPath,
                        Opcodes = merged,
                    };
                    break;

                case "region":
                    // Region opcodes are stored without merging in group or global opcodes.
                    ValidateRangePairs(opcodes, filePath);

                    var region = new SfzRegion
                    {
                        Sample = GetString(opcodes, OpCodeType.Sample),
                        Label = GetString(opcodes, OpCodeType.RegionLabel),
                        Opcodes = opcodes,
                    };
                    // A region with no open group gets an unlabeled implicit group. It is flushed
                    // like any other group, into the current master or the top-level list.
                    if (currentGroup is null)
                        currentGroup = new GroupBuilder { DefaultPath = control?.DefaultPath };
                    currentGroup.Regions.Add(region);
                    break;

                default:
                    // String switch matching is ordinal and case-sensitive, so a header such as
                    // <Group> ends up here.
                    throw new SfzParseException(
                        $"Unknown SFZ section header '<{currentHeader}>' in '{filePath}'. " +
                        $"If this is a valid SFZ v2 extension, add it to the skip list."
                    );

                // Case order has no effect in a C# switch, so these labels still match even though
                // they follow default. Their opcodes are parsed, which records unmapped names and
                // still applies master_label, and are then discarded.
                case "effect":
                case "sample":
                case "curve":
                case "midi":
                    break; // recognised no-ops
            }

            // The reset makes the final FlushCurrentHeader call after the loop a no-op unless a
            // header is still pending.
            currentHeader = null;
        }

        foreach (var token in tokens)
        {
            if (token.Kind == SfzTokenKind.Header)
            {
                FlushCurrentHeader();
                currentHeader = token.Value;
                continue;
            }

            // Every non-header token is treated as raw opcode text for the pending section.
            pendingOpcodes.Add(token.Value);
        }

        // Order matters here. The last section must be filed before its group is flushed, and the
        // group must be flushed before its master.
        FlushCurrentHeader();
        FlushCurrentGroup();
        FlushCurrentMaster();

        // Masters and top-level groups are built only here, once no further regions or groups can
        // be appended to them.
        return new SfzFile
        {
            FilePath = filePath,
            Control = control,
            Globals = globals,
            Masters = masterBuilders.Select(m => m.Build()).ToList(),
            Groups = topGroupBuilders.Select(g => g.Build()).ToList(),
            UnmappedOpcodes = unmapped,
        };
    }

    // ── Inheritance helpers ───────────────────────────────────────────────────

    // Opcodes defined in <global> that should never be inherited by groups.
    private static readonly HashSet<OpCodeType> NotInheritedFromGlobal = [OpCodeType.GlobalLabel];

    // ── Opcode value helpers ──────────────────────────────────────────────────

    private static int? GetInt(IReadOnlyList<OpCode> opcodes, OpCodeType type) =>
        opcodes.OfType<IntOpCode>().FirstOrDefault(o => o.Type == type)?.Value;

    /// <summary>
    /// Returns the first string opcode of that type, so the earliest wins when there are
    /// duplicates. It returns null when the opcode is absent or was parsed as another opcode
    /// subclass.
    /// </summary>
    private static string? GetString(IReadOnlyList<OpCode> opcodes, OpCodeType type) =>
        opcodes.OfType<StringOpCode>().FirstOrDefault(o => o.Type == type)?.Value;

    // Scan raw opcode tokens inside <control> for CC default values. Two
    // spellings are recognised:
    //   set_cc<N>=<0..127>      // legacy, 7-bit, scaled by 1/127
    //   set_hdcc<N>=<float>     // modern, stored as written
    //
    // set_hdcc takes precedence: a set_cc value never replaces an existing entry.
    private static Dictionary<int, float> ParseCcDefaults(List<string> rawOpcodes)
    {
        // Worked example: set_cc7=64 gives 64/127, about 0.504, and set_hdcc7=0.5 gives 0.5
        // whichever comes first. Repeated set_hdcc entries keep the last value, and repeated
        // set_cc entries keep the first. The set_cc value is divided as parsed, so 200 gives about
        // 1.575.
        var result = new Dictionary<int, float>();
        foreach (var raw in rawOpcodes)
        {
            var eq = raw.IndexOf('=');
            if (eq < 0)
                continue;

            // Splitting at the first '=' leaves any further '=' characters in the value.
            var name = raw[..eq].Trim();
            var value = raw[(eq + 1)..].Trim();

            if (name.StartsWith("set_hdcc", StringComparison.OrdinalIgnoreCase))
            {
                // The text after the prefix must parse as an int. For example, set_hdcc7 gives 7,
                // and set_hdccx is skipped.
                if (
                    int.TryParse(name["set_hdcc".Length..], out var cc)
                    && float.TryParse(
                        value,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var normalised
                    )
                )
                {
                    result[cc] = normalised;
                }
            }
            else if (name.StartsWith("set_cc", StringComparison.OrdinalIgnoreCase))
            {
                if (
                    int.TryParse(name["set_cc".Length..], out var cc)
                    && int.TryParse(value, out var clamped)
                    && !result.ContainsKey(cc)
                )
                {
                    result[cc] = clamped / 127.0f;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Collects label_cc&lt;N&gt;=&lt;text&gt; entries. For example, label_cc1=Mod Wheel gives {1:
    /// "Mod Wheel"}. Empty labels are skipped, and a later label for the same CC overwrites an
    /// earlier one.
    /// </summary>
    private static Dictionary<int, string> ParseCcLabels(List<string> rawOpcodes)
    {
        var result = new Dictionary<int, string>();
        foreach (var raw in rawOpcodes)
        {
            var eq = raw.IndexOf('=');
            if (eq < 0)
                continue;

            var name = raw[..eq].Trim();
            if (!name.StartsWith("label_cc", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!int.TryParse(name["label_cc".Length..], out var cc))
                continue;

            var label = raw[(eq + 1)..].Trim();
            if (label.Length > 0)
                result[cc] = label;
        }
        return result;
    }

    // ── Range validation ──────────────────────────────────────────────────────

    private static void ValidateFloatPair(
        IReadOnlyList<OpCode> opcodes,
        OpCodeType loType,
        OpCodeType hiType,
        string loName,
        string hiName,
        string filePath
    )
    {
        // Only the first FloatOpCode of each type is compared. If either bound is missing, or was
        // parsed as another subclass, the check passes.
        var lo = opcodes.OfType<FloatOpCode>().FirstOrDefault(o => o.Type == loType)?.Value;
        var hi = opcodes.OfType<FloatOpCode>().FirstOrDefault(o => o.Type == hiType)?.Value;

        // Equal bounds are allowed. For example, lorand=0.6 and hirand=0.4 throw "lorand (0.6) >
        // hirand (0.4) in '<path>'."
        if (lo.HasValue && hi.HasValue && lo > hi)
        {
            throw new SfzParseException($"{loName} ({lo}) > {hiName} ({hi}) in '{filePath}'.");
        }
    }

    private static void ValidateIntPair(
        IReadOnlyList<OpCode> opcodes,
        OpCodeType loType,
        OpCodeType hiType,
        string loName,
        string hiName,
        string filePath
    )
    {
        var lo = opcodes.OfType<IntOpCode>().FirstOrDefault(o => o.Type == loType)?.Value;
        var hi = opcodes.OfType<IntOpCode>().FirstOrDefault(o => o.Type == hiType)?.Value;

        // For example, lokey=60 and hikey=48 throw "lokey (60) > hikey (48) in '<path>'." A pair
        // of 60 and 60 passes.
        if (lo.HasValue && hi.HasValue && lo > hi)
        {
            throw new SfzParseException($"{loName} ({lo}) > {hiName} ({hi}) in '{filePath}'.");
        }
    }

    private static void ValidateRangePairs(IReadOnlyList<OpCode> opcodes, string filePath)
    {
        // Key and velocity bounds are compared as integers, while the random range bounds are
        // compared as floats.
        ValidateIntPair(opcodes, OpCodeType.LoKey, OpCodeType.HiKey, "lokey", "hikey", filePath);
        ValidateIntPair(opcodes, OpCodeType.LoVel, OpCodeType.HiVel, "lovel", "hivel", filePath);
        ValidateFloatPair(opcodes, OpCodeType.LoRand, OpCodeType.HiRand, "lorand", "hirand", filePath);
    }
}
