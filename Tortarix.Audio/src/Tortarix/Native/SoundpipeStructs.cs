/*
 * Value types laid out to match records passed to and from a native engine: a result code, note
 * and note-lock records, track, parameter and macro descriptions, transport state and counters.
 * Several begin with a StructSize field, and names are held in inline fixed byte buffers, so every
 * struct has a fixed size with no pointers inside.
 */
namespace Tortarix.Native;

internal unsafe struct KpMacroInfo
{
    public uint StructSize;
    public float Value;
    public fixed byte Name[24];
}

internal enum KpResult
{
    /// <summary>
    /// Only Ok is numbered; the rest follow implicitly, so InvalidArg is 1 and Unsupported is 7.
    /// </summary>
    Ok = 0,
    InvalidArg,
    State,
    Alloc,
    Version,
    BufferSize,
    Internal,
    Unsupported
}

internal struct KpNote
{
    public int Track;
    public int MidiNote;
    public float Velocity;
    public int SoundOverride;
    public long SampleTime;
    public ulong Reserved;
}

internal unsafe struct KpTrackInfo
{
    public uint StructSize;
    public int MidiNote;
    public int KitSlot;
    public int ChokeGroup;
    public int Chromatic;
    public int Muted;
    public float Gain;
    public float Pan;

    public fixed byte Name[48];

    public fixed byte Machine[24];
}

internal unsafe struct KpParamInfo
{
    public uint StructSize;
    public int ParamId;
    public float Min;
    public float Max;
    public float Default;
    public int IsSwitch;
    public int ChoiceCount;
    public fixed byte Name[32];
}

internal struct KpTransport
{
    public uint StructSize;
    public int Playing;
    public double Bpm;
    public long Playhead;
}

internal struct KpNoteLock
{
    public int ParamId;
    public float Value;
}

internal struct KpStats
{
    public uint StructSize;
    public uint NotesQueued;
    public uint NotesPlayed;
    public uint NotesDropped;
    public uint NotesLate;
    public uint NotesFlushed;
}
