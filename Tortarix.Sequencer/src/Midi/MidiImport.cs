/*
 * Reads a Standard MIDI File from a path or a byte array into note tracks, one tempo and one key.
 * Parse checks the header, then reads each MTrk chunk with ReadMTrkChunk and passes its bytes to
 * ParseTrack. ParseTrack walks the delta-timed events with ReadVarLen, rescales ticks to 480 per
 * quarter note and pairs Note On with Note Off through CloseNote. Track results are merged in file
 * order, so the last tempo and key seen in any track win, and tracks without notes are dropped.
 */
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Tortarix.Sequencer.Midi;

public static class MidiImport
{
    public static MidiImportResult ReadFromFile(string path)
    {
        using var fs = File.OpenRead(path);
        using var br = new BinaryReader(fs);
        return Parse(br);
    }

    public static MidiImportResult ReadFromBytes(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        using var br = new BinaryReader(ms);
        return Parse(br);
    }

    internal static MidiImportResult Parse(BinaryReader r)
    {
        var magic = r.ReadBytes(4);
        if (Encoding.ASCII.GetString(magic) != "MThd")
            throw new InvalidDataException("File is not a valid MIDI file.");

        ReadBigEndian32(r); // header length
        ReadBigEndian16(r); // format — informational only
        var numTracks = ReadBigEndian16(r);
        var timeDivision = ReadBigEndian16(r);

        // A set top bit means SMPTE frame-based timing instead of ticks per quarter note, which
        // the 480-tick rescaling cannot use.
        if ((timeDivision & 0x8000) != 0)
            throw new NotSupportedException("SMPTE time-code MIDI files are not supported.");

        // Zero would make the tick scale in ParseTrack infinite.
        if (timeDivision == 0)
            throw new InvalidDataException("MIDI file has an invalid time division.");

        int ppq   = timeDivision;
        // This default of 120 BPM is kept when no track has a tempo event.
        double bpm = 120.0;
        MusicalKey? detectedKey = null;
        var tracks = new System.Collections.Generic.List<TrackData>();

        for (int t = 0; t < numTracks; t++)
        {
            var trackBytes = ReadMTrkChunk(r);
            // A missing, truncated or non-MTrk chunk ends the loop, so fewer tracks than numTracks
            // can be returned.
            if (trackBytes is null) break;
            var result = ParseTrack(trackBytes, ppq);
            if (result.Bpm.HasValue) bpm = result.Bpm.Value;
            if (result.Key is not null) detectedKey = result.Key;
            // Unnamed tracks are numbered by how many tracks have been kept so far. For example,
            // an unnamed track that follows one kept track becomes "Track 2".
            if (result.Notes.Count > 0)
                tracks.Add(new TrackData(
                    result.Name ?? $"Track {tracks.Count + 1}",
                    result.Notes,
                    result.IsDrumChannel,
                    result.GmProgram));
        }

        return new MidiImportResult { Tracks = tracks, Bpm = bpm, Key = detectedKey };
    }

    private static TrackParseResult ParseTrack(byte[] data, int filePpq)
    {
        // Rescales ticks to 480 per quarter note. For a 96 PPQ file the scale is 5, so a delta of
        // 96 becomes 480.
        double tickScale  = 480.0 / filePpq;
        string? trackName = null;
        double? bpm       = null;
        MusicalKey? key   = null;
        int? programChange = null;

        var pending = new System.Collections.Generic.Dictionary<int, (long StartTick, float Velocity)>();
        var notes   = new System.Collections.Generic.List<NoteEvent>();
        var seenChannels = new System.Collections.Generic.HashSet<int>();

        int pos = 0;
        long absTick = 0;
        byte runStatus = 0;

        while (pos < data.Length)
        {
            absTick += ReadVarLen(data, ref pos);
            // Scaling the running absolute tick, not each delta, keeps truncation error from
            // adding up across events.
            long scaledTick = (long)(absTick * tickScale);
            // A delta time with no event byte after it ends the track.
            if (pos >= data.Length) break;

            byte statusByte = data[pos];

            // --- Meta event ---
            if (statusByte == 0xFF)
            {
                pos++;
                if (pos >= data.Length) break;
                byte metaType = data[pos++];
                int  metaLen  = (int)ReadVarLen(data, ref pos);
                // Clamping to the buffer end means a meta event whose length overruns the data
                // gives a shorter payload instead of throwing.
                int  safeEnd  = Math.Min(pos + metaLen, data.Length);
                var  payload  = data[pos..safeEnd];
                pos = safeEnd;

                switch (metaType)
                {
                    case 0x51 when metaLen == 3: // Tempo
                        // The three bytes are microseconds per quarter note, so 500000 gives
                        // 60000000 / 500000 = 120 BPM. A later tempo event in the same track
                        // overwrites this value.
                        int us = (payload[0] << 16) | (payload[1] << 8) | payload[2];
                        bpm = 60_000_000.0 / us;
                        break;
                    case 0x03: // Track name
                        trackName = Encoding.UTF8.GetString(payload);
                        break;
                    case 0x59 when metaLen == 2: // Key signature
                        // The first byte is a signed count of sharps (positive) or flats
                        // (negative). MidiExport converts it, together with the mode byte, into a
                        // key.
                        sbyte sf   = (sbyte)payload[0];
                        byte  mode = payload[1];
                        key = MidiExport.KeyFromMidiSignature(sf, mode);
                        break;
                }
                // With running status cleared, a data byte that directly follows a meta or SysEx
                // event falls to the default case and ends the track.
                runStatus = 0;
                continue;
            }

            // --- SysEx ---
            if (statusByte == 0xF0 || statusByte == 0xF7)
            {
                pos++;
                int sxLen = (int)ReadVarLen(data, ref pos);
                pos = Math.Min(pos + sxLen, data.Length);
                runStatus = 0;
                continue;
            }

            // --- Channel message ---
            byte eventStatus;
            // A byte with its top bit set is a new status. Otherwise it is a data byte that reuses
            // the previous status, and pos stays on it.
            if ((statusByte & 0x80) != 0)
            {
                eventStatus = statusByte;
                runStatus   = statusByte;
                pos++;
            }
            else
            {
                eventStatus = runStatus;
            }

            int type    = eventStatus & 0xF0;
            int channel = eventStatus & 0x0F;

            switch (type)
            {
                case 0x90: // Note On / Note Off (vel=0 idiom)
                    if (pos + 1 < data.Length)
                    {
                        byte noteNum = data[pos++];
                        byte vel     = data[pos++];
                        if (vel > 0)
                        {
                            // Pending notes are keyed by note number alone, across all channels,
                            // so a second Note On at the same pitch before its Note Off replaces
                            // the first start. Velocity maps 0-127 to 0-1, so 127 gives 1.0.
                            pending[noteNum] = (scaledTick, vel / 127f);
                            // Only channels that sound a note count toward drum detection.
                            seenChannels.Add(channel);
                        }
                        else
                        {
                            // A Note On with velocity zero is treated as Note Off.
                            CloseNote(noteNum, scaledTick, pending, notes);
                        }
                    }
                    else
                    {
                        pos = data.Length; // truncated event — bail out
                    }
                    break;

                case 0x80: // Note Off
                    if (pos + 1 < data.Length)
                    {
                        byte noteNum = data[pos++];
                        pos++; // velocity
                        CloseNote(noteNum, scaledTick, pending, notes);
                    }
                    else
                    {
                        pos = data.Length; // truncated event — bail out
                    }
                    break;

                case 0xA0: // Poly pressure — skip
                case 0xB0: // CC — skip
                    pos = Math.Min(pos + 2, data.Length);
                    break;

                case 0xC0: // Program change — capture program number
                    if (pos < data.Length)
                    {
                        // ??= keeps only the first program change. The raw byte 0-127 is shifted
                        // to 1-128, so 0 becomes 1.
                        programChange ??= data[pos] + 1; // 1-128
                        pos++;
                    }
                    else
                    {
                        pos = data.Length; // truncated event — bail out
                    }
                    break;

                case 0xD0: // Channel pressure — one data byte
                    pos = Math.Min(pos + 1, data.Length);
                    break;

                case 0xE0: // Pitch bend — skip
                    pos = Math.Min(pos + 2, data.Length);
                    break;

                default:
                    pos = data.Length; // unknown status — bail out
                    break;
            }
        }

        // Close any notes still held at end of track
        foreach (var (midiNote, (startTick, vel)) in pending)
        {
            // Notes still held when the track ends are closed at the track's final scaled tick.
            long endTick = (long)(absTick * tickScale);
            // Durations are raised to at least 120 ticks, a sixteenth note at 480 per quarter, so
            // a note released at its own start tick still gets 120 ticks.
            long dur     = Math.Max(endTick - startTick, 120);
            notes.Add(new NoteEvent(Note.FromMidi(midiNote), startTick, dur, vel));
        }

        // A track counts as drums only when every sounding channel is 9, the zero-based General
        // MIDI percussion channel. A track with no sounding notes gives false.
        bool isDrum = seenChannels.Count > 0 && seenChannels.All(ch => ch == 9);
        return new TrackParseResult(trackName, notes, bpm, key, isDrum, programChange);
    }

    private static void CloseNote(
        int midiNote, long endTick,
        System.Collections.Generic.Dictionary<int, (long StartTick, float Velocity)> pending,
        System.Collections.Generic.List<NoteEvent> events)
    {
        // A Note Off with no pending Note On for that pitch is ignored.
        if (!pending.TryGetValue(midiNote, out var p)) return;
        pending.Remove(midiNote);
        long dur = Math.Max(endTick - p.StartTick, 120);
        events.Add(new NoteEvent(Note.FromMidi(midiNote), p.StartTick, dur, p.Velocity));
    }

    public record TrackData(string Name, System.Collections.Generic.IReadOnlyList<NoteEvent> Notes, bool IsDrumChannel, int? GmProgram = null);

    private record TrackParseResult(
        string? Name,
        System.Collections.Generic.List<NoteEvent> Notes,
        double? Bpm,
        MusicalKey? Key,
        bool IsDrumChannel,
        int? GmProgram);

    // ── Low-level helpers ────────────────────────────────────────────

    private static ushort ReadBigEndian16(BinaryReader r)
    {
        // Combines the bytes most significant first, so 0x01 0xE0 gives 480.
        var b = r.ReadBytes(2);
        return (ushort)((b[0] << 8) | b[1]);
    }

    private static uint ReadBigEndian32(BinaryReader r)
    {
        var b = r.ReadBytes(4);
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    private static byte[]? ReadMTrkChunk(BinaryReader r)
    {
        try
        {
            string id  = Encoding.ASCII.GetString(r.ReadBytes(4));
            uint   len = ReadBigEndian32(r);
            // Clamping to Array.MaxLength, and on seekable streams to the bytes left, keeps the
            // int cast and the buffer size in range when the declared length is too large.
            long count = Math.Min((long)len, Array.MaxLength);
            if (r.BaseStream.CanSeek)
                count = Math.Min(count, Math.Max(0L, r.BaseStream.Length - r.BaseStream.Position));
            byte[] dat = r.ReadBytes((int)count);
            // The chunk body is read even when the ID is not MTrk, but returning null then stops
            // the track loop in Parse.
            return id == "MTrk" ? dat : null;
        }
        catch (Exception ex) when (ex is EndOfStreamException || ex is IndexOutOfRangeException)
        {
            // At end of stream ReadBytes returns a short array, so indexing the length bytes can
            // throw IndexOutOfRange. Either exception means there are no more tracks.
            return null;
        }
    }

    private static long ReadVarLen(byte[] data, ref int pos)
    {
        long value = 0;
        byte b;
        do
        {
            // Each byte adds seven bits, and a set high bit means more bytes follow, so 0x81 0x00
            // gives 128. Reading also stops at the buffer end.
            b      = data[pos++];
            value  = (value << 7) | (b & 0x7F);
        } while ((b & 0x80) != 0 && pos < data.Length);
        return value;
    }
}
