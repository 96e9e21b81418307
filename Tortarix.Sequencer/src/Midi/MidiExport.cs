using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;

namespace Tortarix.Sequencer.Midi;

// =============================================================================
// [MIDI] Standard MIDI File (Format 1) exporter.
//
// Converts sequencer tracks into a .mid byte stream suitable for use in any
// DAW or hardware sampler. Each melodic track maps to an MTrk chunk; drum
// tracks occupy the GM percussion channel (channel 9, 0-indexed). All tick
// values are already at 480 TPQN (sequencer default), so no rescaling needed.
// =============================================================================

/// <summary>
/// Writes sequencer tracks as Standard MIDI Files. Tracks are filtered by their
/// mute/solo flags unless the options ask for all tracks to be exported.
/// </summary>
public static class MidiExport
{
    /// <summary>
    /// Writes a Standard MIDI File to the specified path.
    /// Each track becomes its own MTrk chunk. Tempo, time signature and
    /// (optional) key signature meta events are emitted at tick 0 in a
    /// leading conductor track.
    /// </summary>
    public static void WriteToFile(string path, MidiExportOptions options)
    {
        // File.Create overwrites any existing file at the path.
        using var fs = File.Create(path);
        WriteToStream(fs, options);
    }

    /// <summary>
    /// Decodes a SMF key signature into a <see cref="MusicalKey"/>. sf is the signed
    /// number of circle-of-fifths accidentals (-7 flats .. +7 sharps); mi is 0 major,
    /// 1 minor. Because SMF ties the signature to the relative major (mirroring the
    /// encode convention in <see cref="MidiKeySignature"/>), a minor signature's tonic
    /// is taken a minor third below that major so a minor-key import round-trips to
    /// the same minor key rather than decoding as its relative major.
    /// </summary>
    internal static MusicalKey KeyFromMidiSignature(int sf, byte mi)
    {
        // Positive sf counts sharps and negative counts flats, so each entry is the major tonic
        // with that many accidentals; values outside -7..+7 fall back to C.
        PitchClass root = sf switch
        {
            0 => PitchClass.C,
            1 => PitchClass.G,
            2 => PitchClass.D,
            3 => PitchClass.A,
            4 => PitchClass.E,
            5 => PitchClass.B,
            6 => PitchClass.Fs,
            -1 => PitchClass.F,
            -2 => PitchClass.As,
            -3 => PitchClass.Ds,
            -4 => PitchClass.Gs,
            -5 => PitchClass.Cs,
            -6 => PitchClass.Fs,
            -7 => PitchClass.B,
            7 => PitchClass.Cs,
            _ => PitchClass.C,
        };

        // Adding 9 semitones modulo 12 gives the same pitch class as going down a minor third,
        // which turns the relative major back into the minor tonic, e.g. an E-flat major signature
        // with mi = 1 gives C minor.
        if (mi == 1)
            return new MusicalKey(Scale.NaturalMinor((PitchClass)(((int)root + 9) % 12)));

        return new MusicalKey(Scale.Major(root));
    }

    /// <summary>
    /// Encodes a <see cref="MusicalKey"/> as the signed SMF key signature (sf = number
    /// of circle-of-fifths accidentals, -7 flats .. +7 sharps) plus the major/minor
    /// byte (0 major, 1 minor). A minor key is tied to its relative major a minor
    /// third above its tonic, so the file shows that major's signature with the minor flag.
    /// </summary>
    internal static (int Sf, byte Mi) MidiKeySignature(MusicalKey key)
    {
        byte mi = key.Scale.Quality == ScaleQuality.Minor ? (byte)1 : (byte)0;
        // Going up 3 semitones from a minor tonic reaches its relative major, so A minor is
        // written as sf = 0 with mi = 1.
        PitchClass displayRoot = mi == 1
            ? (PitchClass)(((int)key.Scale.Root + 3) % 12)  // relative major
            : key.Scale.Root;

        int sf = displayRoot switch
        {
            PitchClass.C => 0,
            PitchClass.G => 1,
            PitchClass.D => 2,
            PitchClass.A => 3,
            PitchClass.E => 4,
            PitchClass.B => 5,
            PitchClass.Fs => 6,
            PitchClass.F => -1,
            PitchClass.As => -2,
            PitchClass.Ds => -3,
            PitchClass.Gs => -4,
            PitchClass.Cs => -5,
            _ => 0,
        };

        return (sf, mi);
    }

    /// <summary>
    /// Writes a Format 1 SMF with a conductor track (tempo at tick 0, time signature
    /// and an optional key signature) followed by one note track holding every note
    /// from <paramref name="notes"/> as paired Note-On / Note-Off events on channel 0,
    /// closed by End-of-Track.
    /// </summary>
    public static byte[] WriteNotes(IReadOnlyList<NoteEvent> notes, double bpm, MusicalKey? key = null)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true);

        w.Write(System.Text.Encoding.ASCII.GetBytes("MThd"));
        WriteBigEndian32(w, 6);
        // Format 1 with two tracks here: the conductor track and one note track.
        WriteBigEndian16(w, 1);
        WriteBigEndian16(w, 2);
        // Division of 480 ticks per quarter note, which must match the tick values the events are
        // given in.
        WriteBigEndian16(w, 480);

        WriteTempoTrack(w, bpm, key);

        var midiEvents = new List<(long Tick, byte Status, byte Data1, byte Data2)>(notes.Count * 2);
        foreach (var n in notes)
        {
            // Every note becomes an On at its start and an Off at start plus duration, all on
            // channel 0.
            byte vel = (byte)Math.Clamp((int)(n.Velocity * 127f), 0, 127);
            midiEvents.Add((n.StartTick, 144, (byte)n.MidiNote, vel));
            midiEvents.Add((n.StartTick + n.DurationTicks, 128, (byte)n.MidiNote, 0));
        }
        SortMidiEvents(midiEvents);

        var trkData = new List<byte>();
        long lastTick = 0;
        foreach (var (tick, status, d1, d2) in midiEvents)
        {
            // Delta times are measured from the previous event, and the first one is measured from
            // tick 0.
            long delta = tick - lastTick;
            WriteVarLen(trkData, delta);
            trkData.Add(status);
            trkData.Add(d1);
            trkData.Add(d2);
            lastTick = tick;
        }
        // Every MTrk must end with End-of-Track (FF 2F 00), written here at delta 0 after the last
        // event.
        WriteVarLen(trkData, 0);
        trkData.Add(0xFF); trkData.Add(0x2F); trkData.Add(0x00);

        w.Write(System.Text.Encoding.ASCII.GetBytes("MTrk"));
        WriteBigEndian32(w, (uint)trkData.Count);
        w.Write(trkData.ToArray());

        return ms.ToArray();
    }

    internal static void WriteToStream(Stream stream, MidiExportOptions options)
    {
        // leaveOpen keeps the caller's stream open once the writer is disposed; the caller owns
        // the stream.
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);

        var selectedTracks = options.ExportAll
            ? options.Tracks.ToList()
            : FilterTracks(options.Tracks);

        // With nothing to export, the method returns before writing anything, so the stream is
        // left without even a header.
        if (selectedTracks.Count == 0)
            return;

        // Assign MIDI channels: drums -> 9, melodic -> sequential 0-8, 10-15
        var trackChannels = AssignChannels(selectedTracks);

        // -- Header chunk --
        writer.Write(System.Text.Encoding.ASCII.GetBytes("MThd"));
        WriteBigEndian32(writer, 6);
        WriteBigEndian16(writer, 1);                         // format 1
        // The track count in the header must match the number of MTrk chunks that follow: one per
        // selected track plus the conductor track.
        WriteBigEndian16(writer, (ushort)(selectedTracks.Count + 1)); // +1 for conductor
        WriteBigEndian16(writer, 480);

        // -- Tempo/conductor track (always first) --
        WriteTempoTrack(writer, options.Bpm, options.Key);

        // -- Note tracks --
        foreach (var track in selectedTracks)
        {
            var channel = trackChannels[track];
            WriteNoteTrack(writer, track, options.Sections, channel);
        }
    }

    /// <summary>
    /// Writes a MIDI variable-length quantity: 7 bits per byte, most significant group first, with
    /// the high bit set on every byte except the last. For example, 480 becomes 0x83 0x60.
    /// </summary>
    internal static void WriteVarLen(List<byte> buffer, long value)
    {
        // Negative deltas are written as 0, so an event can never be placed before the previous
        // one.
        if (value < 0) value = 0;
        var bytes = new byte[4];
        int count = 0;
        // Groups are collected from the low end first, and the loop below writes them back in
        // reverse order.
        bytes[count++] = (byte)(value & 0x7F);
        value >>= 7;
        while (value > 0)
        {
            bytes[count++] = (byte)((value & 0x7F) | 0x80);
            value >>= 7;
        }
        for (int i = count - 1; i >= 0; i--)
            buffer.Add(bytes[i]);
    }

    private static void SortMidiEvents(
        List<(long Tick, byte Status, byte Data1, byte Data2)> midiEvents)
    {
        midiEvents.Sort((a, b) =>
        {
            // The list is sorted by absolute tick before delta times are taken; an unsorted list
            // would give negative deltas.
            int cmp = a.Tick.CompareTo(b.Tick);
            if (cmp != 0) return cmp;
            return SameTickPriority(a.Status).CompareTo(SameTickPriority(b.Status));
        });
    }

    /// <summary>
    /// Events at the same tick are ordered Note-Off first, then controllers and pitch bend, then
    /// Note-On. A note that ends and restarts on one tick then gets its new Note-On after the old
    /// Note-Off, so the restart is not cut short at once.
    /// </summary>
    private static int SameTickPriority(byte status)
    {
        return (status & 0xF0) switch
        {
            0x80 => 0,
            0x90 => 2,
            _ => 1,
        };
    }

    private static void AppendMidiEvents(
        IReadOnlyList<MidiEvent> events,
        byte channel,
        List<(long Tick, byte Status, byte Data1, byte Data2)> midiEvents,
        long tickOffset = 0)
    {
        foreach (var ev in events)
        {
            switch (ev)
            {
                case MidiEvent.Note note:
                {
                    // Velocity is a float scaled to 0..127 and truncated, so 0.5 gives 63; values
                    // outside 0..1 are clamped rather than wrapped.
                    byte vel = (byte)Math.Clamp((int)(note.Velocity * 127f), 0, 127);
                    midiEvents.Add((note.Tick + tickOffset, (byte)(0x90 | channel), (byte)note.MidiNote, vel));
                    midiEvents.Add((note.EndTick + tickOffset, (byte)(0x80 | channel), (byte)note.MidiNote, 0));
                    break;
                }
                case MidiEvent.NoteOn on:
                {
                    byte vel = (byte)Math.Clamp((int)(on.Velocity * 127f), 0, 127);
                    midiEvents.Add((on.Tick + tickOffset, (byte)(0x90 | channel), (byte)on.MidiNote, vel));
                    break;
                }
                case MidiEvent.NoteOff off:
                {
                    midiEvents.Add((off.Tick + tickOffset, (byte)(0x80 | channel), (byte)off.MidiNote, 0));
                    break;
                }
                case MidiEvent.ControlChange cc:
                {
                    midiEvents.Add((cc.Tick + tickOffset, (byte)(0xB0 | channel), cc.Controller, cc.Value));
                    break;
                }
                case MidiEvent.PitchBend pb:
                {
                    // The signed bend value is shifted so that 0 becomes the 14-bit centre 8192,
                    // then split into the low 7 bits and the high 7 bits in that order. For
                    // example, 0 gives lsb 0 and msb 64.
                    int combined = pb.Value + 8192;
                    byte lsb = (byte)(combined & 0x7F);
                    byte msb = (byte)((combined >> 7) & 0x7F);
                    midiEvents.Add((pb.Tick + tickOffset, (byte)(0xE0 | channel), lsb, msb));
                    break;
                }
            }
        }
    }

    private static Dictionary<Track, byte> AssignChannels(List<Track> tracks)
    {
        var assignment = new Dictionary<Track, byte>();
        byte melodicChannel = 0;

        foreach (var track in tracks)
        {
            if (track.Type == TrackType.Drums)
            {
                assignment[track] = 9; // GM percussion channel
            }
            else
            {
                // Melodic tracks skip channel 9 so that it stays the GM percussion channel, while
                // every drum track shares channel 9.
                if (melodicChannel == 9) melodicChannel = 10;
                assignment[track] = melodicChannel;
                melodicChannel++;
                if (melodicChannel > 15) melodicChannel = 0; // reuse if exhausted
            }
        }

        return assignment;
    }

    private static List<Track> FilterTracks(IReadOnlyList<Track> tracks)
    {
        // Mute always wins. Once any track is soloed, only soloed tracks that are not muted are
        // kept.
        bool anySolo = tracks.Any(t => t.Solo);
        var result = new List<Track>();

        foreach (var track in tracks)
        {
            if (track.Muted) continue;
            if (anySolo && !track.Solo) continue;
            result.Add(track);
        }

        return result;
    }

    private static void ResolveDrumPattern(DrumPattern dp, long sectionStart,
        byte channel, List<(long Tick, byte Status, byte Data1, byte Data2)> midiEvents)
    {
        long gridTicks = dp.GridTicks;
        // Integer division drops any trailing part of a grid cell, so a pattern shorter than one
        // grid gives no notes.
        int cellCount = (int)(dp.LengthTicks / gridTicks);
        // FillBar counts from 1, and zero or less picks the last cell. -1 means no fill, so no
        // cell matches it.
        int fillIdx = dp.Fill != null
            ? (dp.FillBar <= 0 ? cellCount - 1 : Math.Clamp(dp.FillBar - 1, 0, cellCount - 1))
            : -1;

        var mainNotes = dp.ToNoteEvents().ToList();
        var fillNotes = dp.Fill?.ToNoteEvents().ToList();

        for (int c = 0; c < cellCount; c++)
        {
            var notes = (c == fillIdx && fillNotes != null) ? fillNotes : mainNotes;
            long cellOffset = c * gridTicks;

            foreach (var note in notes)
            {
                long tick = note.StartTick + cellOffset + sectionStart;
                byte vel = (byte)Math.Clamp((int)(note.Velocity * 127f), 0, 127);
                midiEvents.Add((tick, (byte)(0x90 | channel), (byte)note.MidiNote, vel));
                midiEvents.Add((tick + note.DurationTicks,
                    (byte)(0x80 | channel), (byte)note.MidiNote, 0));
            }
        }
    }

    private static void ResolveGuitarPattern(GuitarSectionPattern gp, long sectionStart,
        Track track, byte channel,
        List<(long Tick, byte Status, byte Data1, byte Data2)> midiEvents)
    {
        var cfg = track.GetConfig<Guitar.GuitarTrackConfig>();
        // A strum override on the pattern wins over the track's own setting. If neither is set,
        // the guitar placement adds no events.
        var effectiveStrum = gp.StrumPatternOverride ?? cfg?.StrumPattern;
        if (effectiveStrum == null) return;

        var events = gp.BuildMidiEvents(
            effectiveStrum,
            cfg?.PreferredVoicing ?? Theory.Guitar.VoicingStyle.Open,
            cfg?.StrumFanOutTicks ?? 6,
            sectionVolume: 1.0f,
            octaveOffset: cfg?.OctaveOffset ?? 0);

        AppendMidiEvents(events, channel, midiEvents, sectionStart);
    }

    private static void ResolveMelodicPattern(Pattern p, PatternPlacement placement,
        Track track, byte channel,
        List<(long Tick, byte Status, byte Data1, byte Data2)> midiEvents)
    {
        long offset = placement.StartTick;
        var profile = track.ArticulationProfile ?? Sequencer.Articulation.DefaultProfile.Instance;

        var events = p.EventsOrdered()
            .Select(e =>
            {
                // The placement offset is added here, before articulation is resolved, so the
                // events already hold absolute ticks. AppendMidiEvents is therefore called without
                // an offset, which keeps them from being shifted twice.
                var shifted = e with { StartTick = e.StartTick + offset };
                return Sequencer.Articulation.ArticulationResolver.Resolve(shifted, placement, track);
            })
            .ToList();

        var shaped = profile.Apply(events);
        var legato = Sequencer.Articulation.LegatoOverlapPostProcessor.Apply(shaped);

        AppendMidiEvents(legato, channel, midiEvents);
    }

    private static void ResolveSelfContainedPattern(IReadOnlyList<MidiEvent> events,
        long sectionStart, byte channel,
        List<(long Tick, byte Status, byte Data1, byte Data2)> midiEvents)
    {
        // These patterns give ticks relative to their placement, so the placement start is added
        // as the offset.
        AppendMidiEvents(events, channel, midiEvents, sectionStart);
    }

    private static void WriteBigEndian16(BinaryWriter w, ushort value)
    {
        w.Write((byte)((value >> 8) & 0xFF));
        w.Write((byte)(value & 0xFF));
    }

    private static void WriteBigEndian32(BinaryWriter w, uint value)
    {
        w.Write((byte)((value >> 24) & 0xFF));
        w.Write((byte)((value >> 16) & 0xFF));
        w.Write((byte)((value >> 8) & 0xFF));
        w.Write((byte)(value & 0xFF));
    }

    private static void WriteNoteTrack(BinaryWriter writer, Track track,
        IReadOnlyList<SectionLayout> sections, byte channel)
    {
        // Collect all events as (absoluteTick, status, data1, data2)
        var midiEvents = new List<(long Tick, byte Status, byte Data1, byte Data2)>();

        foreach (var placement in track.Placements)
        {
            switch (placement.Pattern)
            {
                case Pattern p:
                    ResolveMelodicPattern(p, placement, track, channel, midiEvents);
                    break;
                case DrumPattern dp:
                    ResolveDrumPattern(dp, placement.StartTick, channel, midiEvents);
                    break;
                case GuitarSectionPattern gp:
                    ResolveGuitarPattern(gp, placement.StartTick, track, channel, midiEvents);
                    break;
                case Wind.WindPattern wp:
                    ResolveSelfContainedPattern(wp.BuildMidiEvents(1f), placement.StartTick, channel, midiEvents);
                    break;
                case BowedStrings.BowedStringsPattern bp:
                    ResolveSelfContainedPattern(bp.BuildMidiEvents(1f), placement.StartTick, channel, midiEvents);
                    break;
                case VoicePattern vp:
                    ResolveMelodicPattern(vp.Melody, placement, track, channel, midiEvents);
                    break;
            }
        }

        SortMidiEvents(midiEvents);

        // Build track data bytes
        var trk = new List<byte>();

        // Track name meta event at delta=0
        WriteTrackName(trk, track.Name);

        long lastTick = 0;
        foreach (var (tick, status, data1, data2) in midiEvents)
        {
            long delta = tick - lastTick;
            WriteVarLen(trk, delta);
            trk.Add(status);
            trk.Add(data1);
            trk.Add(data2);
            lastTick = tick;
        }

        // End-of-track meta event
        WriteVarLen(trk, 0);
        trk.Add(0xFF);
        trk.Add(0x2F);
        trk.Add(0x00);

        // Write MTrk chunk
        writer.Write(System.Text.Encoding.ASCII.GetBytes("MTrk"));
        // The chunk length counts only the track data bytes, not the "MTrk" tag or this length
        // field.
        WriteBigEndian32(writer, (uint)trk.Count);
        writer.Write(trk.ToArray());
    }

    private static void WriteTempoTrack(BinaryWriter writer, double bpm, MusicalKey? key)
    {
        var events = new List<byte>();

        // Tempo meta event at tick 0: FF 51 03 tt tt tt
        int microsPerBeat = (int)(60_000_000.0 / bpm);
        WriteVarLen(events, 0);
        events.Add(0xFF); events.Add(0x51); events.Add(0x03);
        events.Add((byte)((microsPerBeat >> 16) & 0xFF));
        events.Add((byte)((microsPerBeat >> 8) & 0xFF));
        events.Add((byte)(microsPerBeat & 0xFF));

        // Time signature FF 58 04 nn dd cc bb (4/4 default, 24 clocks/beat, 8 32nd/quarter)
        WriteVarLen(events, 0);
        events.Add(0xFF); events.Add(0x58); events.Add(0x04);
        events.Add(4);     // numerator: 4
        events.Add(2);     // denominator: 2 = 2^2 = 4
        events.Add(24);    // 24 MIDI clock ticks per quarter note
        events.Add(8);     // 8 32nd notes per quarter note

        // Key signature FF 59 02 sf mi
        if (key is not null)
        {
            var (sf, mi) = MidiKeySignature(key);

            WriteVarLen(events, 0);
            events.Add(0xFF); events.Add(0x59); events.Add(0x02);
            // sf is signed but the file holds one byte, so casting through sbyte keeps two's
            // complement, e.g. -3 becomes 0xFD.
            events.Add((byte)(sbyte)sf);
            events.Add(mi);  // minor flag (0=major, 1=minor)
        }

        // End-of-track: FF 2F 00
        WriteVarLen(events, 0);
        events.Add(0xFF); events.Add(0x2F); events.Add(0x00);

        // Write conductor track chunk
        writer.Write(System.Text.Encoding.ASCII.GetBytes("MTrk"));
        WriteBigEndian32(writer, (uint)events.Count);
        writer.Write(events.ToArray());
    }

    private static void WriteTrackName(List<byte> events, string name)
    {
        var nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        WriteVarLen(events, 0);
        events.Add(0xFF); events.Add(0x03);
        // The length is the UTF-8 byte count, which can be larger than the character count for
        // non-ASCII names.
        WriteVarLen(events, nameBytes.Length);
        events.AddRange(nameBytes);
    }
}

// =============================================================================
// [MIDI] Import result type.
// =============================================================================

/// <summary>Result of importing a .mid file into sequencer tracks.</summary>
public sealed class MidiImportResult
{
    public required double Bpm { get; init; }
    public MusicalKey? Key { get; init; }
    public required IReadOnlyList<MidiImport.TrackData> Tracks { get; init; }
}
