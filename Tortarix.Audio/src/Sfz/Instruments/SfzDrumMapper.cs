using Tortarix.Audio.Sfz.Opcodes;
using Tortarix.FileFormats.Sfz.DTO;
using Tortarix.Sequencer.Midi;

namespace Tortarix.Audio.Sfz.Instruments;

/// <summary>
/// Extracts drum sound names from SFZ kit instrument definitions
/// (masters, groups and regions with <c>key</c> or single-note <c>lokey</c>/<c>hikey</c> ranges).
/// </summary>
internal static class SfzDrumMapper
{
    /// <summary>
    /// Scans the parsed SFZ file for kit-level metadata that assigns names to MIDI notes.
    /// <para>
    /// Probe order:
    /// </para>
    /// <list type="number">
    /// <item>Masters with a <c>key</c> opcode produce one drum sound named by the master's label.</item>
    /// <item>Otherwise, groups within the master inherit the master's <c>key</c> and label;
    ///       without a key, each region covering a single note produces one sound.</item>
    /// <item>Groups outside any master follow the same rule.</item>
    /// </list>
    /// </summary>
    public static IReadOnlyList<DrumSound> GetDrumMapping(SfzFile sfz)
    {
        // Collect drum sounds from master-level and group-level metadata
        var drumSounds = new Dictionary<int, string>();

        // The dictionary keeps the first name found for each note. Masters are scanned before
        // top-level groups, so a master's name is never overwritten.
        foreach (var master in sfz.Masters)
        {
            // Master-level key and label
            var key = SfzOpcodeReader.GetInt(master.Opcodes, OpCodeType.Key);
            // A master with a key gives exactly one sound and its groups are skipped. If the key
            // is already taken, control falls through to the groups instead.
            if (key is not null && !drumSounds.ContainsKey(key.Value))
            {
                drumSounds[key.Value] = master.Label ?? GmDrumName(key.Value);
                continue;
            }

            // Group-level key and label within master
            foreach (var group in master.Groups)
            {
                // The master's opcodes are passed so that groups without their own key inherit the
                // master key.
                CollectDrumSoundsFromGroup(group, master.Opcodes, master.Label, drumSounds);
            }
        }

        foreach (var group in sfz.Groups)
        {
            // Group-level key and label within file
            CollectDrumSoundsFromGroup(group, null, null, drumSounds);
        }

        // Notes come out in ascending order, one entry per note.
        return drumSounds.OrderBy(kv => kv.Key).Select(kv => new DrumSound(kv.Key, kv.Value)).ToList();
    }

    /// <summary>
    /// Returns the standard General MIDI drum kit name for <paramref name="midiNote"/>
    /// (channel-10 percussion map).  Used as a fallback when an SFZ drum kit does
    /// not supply a label for a note.
    /// </summary>
    public static string GmDrumName(int midiNote) => midiNote switch
    {
        27 => "High Q",
        28 => "Slap",
        29 => "Scratch Push",
        30 => "Scratch Pull",
        31 => "Sticks",
        32 => "Square Click",
        33 => "Metronome Click",
        34 => "Metronome Bell",
        35 => "Acoustic Bass Drum",
        36 => "Bass Drum",
        37 => "Side Stick",
        38 => "Acoustic Snare",
        39 => "Hand Clap",
        40 => "Electric Snare",
        41 => "Low Floor Tom",
        42 => "Closed Hi-Hat",
        43 => "High Floor Tom",
        44 => "Pedal Hi-Hat",
        45 => "Low Tom",
        46 => "Open Hi-Hat",
        47 => "Low-Mid Tom",
        48 => "Hi-Mid Tom",
        49 => "Crash Cymbal 1",
        50 => "High Tom",
        51 => "Ride Cymbal 1",
        52 => "Chinese Cymbal",
        53 => "Ride Bell",
        54 => "Tambourine",
        55 => "Splash Cymbal",
        56 => "Cowbell",
        57 => "Crash Cymbal 2",
        58 => "Vibraslap",
        59 => "Ride Cymbal 2",
        60 => "Hi Bongo",
        61 => "Low Bongo",
        62 => "Mute Hi Conga",
        63 => "Open Hi Conga",
        64 => "Low Conga",
        65 => "High Timbale",
        66 => "Low Timbale",
        67 => "High Agogo",
        68 => "Low Agogo",
        69 => "Cabasa",
        70 => "Maracas",
        71 => "Short Whistle",
        72 => "Long Whistle",
        73 => "Short Guiro",
        74 => "Long Guiro",
        75 => "Claves",
        76 => "Hi Wood Block",
        77 => "Low Wood Block",
        78 => "Mute Cuica",
        79 => "Open Cuica",
        80 => "Mute Triangle",
        81 => "Open Triangle",
        _  => $"Note {midiNote}",
    };

    /// <summary>
    /// A key on the group, or inherited from the parent, maps the whole group to one note.
    /// Otherwise each region counts only when its range reduces to a single note.
    /// </summary>
    private static void CollectDrumSoundsFromGroup(
        SfzGroup group,
        IReadOnlyList<OpCode>? parentOpcodes,
        string? parentLabel,
        Dictionary<int, string> sounds)
    {
        // Group-level key
        var groupKey = SfzOpcodeReader.GetInt(group, OpCodeType.Key)
                       ?? (parentOpcodes is not null ? SfzOpcodeReader.GetInt(parentOpcodes, OpCodeType.Key) : null);
        if (groupKey is not null)
        {
            if (!sounds.ContainsKey(groupKey.Value))
            {
                // The parent label outranks the group label, so every group under a labelled
                // master shares the master's name.
                sounds[groupKey.Value] = parentLabel ?? group.Label ?? GmDrumName(groupKey.Value);
            }
            // Once a group key resolves, its regions are skipped even if the note was already
            // named.
            return;
        }

        // Region-level key or lokey-hikey range
        foreach (var region in group.Regions)
        {
            var regionKey = SfzOpcodeReader.GetInt(region, OpCodeType.Key);
            // A region key overrides any lokey/hikey. Missing bounds fall back to the group, then
            // to 0 and 127, so an unbounded region covers every note and is skipped.
            int lokey, hikey;
            if (regionKey is not null)
            {
                lokey = hikey = regionKey.Value;
            }
            else
            {
                lokey = SfzOpcodeReader.GetInt(region, OpCodeType.LoKey)
                        ?? SfzOpcodeReader.GetInt(group, OpCodeType.LoKey) ?? 0;
                hikey = SfzOpcodeReader.GetInt(region, OpCodeType.HiKey)
                        ?? SfzOpcodeReader.GetInt(group, OpCodeType.HiKey) ?? 127;
            }

            // Single-note range — collect sound metadata
            if (lokey == hikey && !sounds.ContainsKey(lokey))
            {
                // Region labels come last in the label precedence, so they are used only when
                // neither the master nor the group has a label.
                sounds[lokey] = parentLabel ?? group.Label ?? region.Label ?? GmDrumName(lokey);
            }
        }
    }
}
