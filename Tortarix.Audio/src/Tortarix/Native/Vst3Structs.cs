/*
 * Records exchanged with a native plugin host: parameter and instrument descriptions, MIDI events,
 * generated notes, meter levels and keyswitch entries.
 */
using System.Runtime.InteropServices;

namespace Tortarix.Native;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct KwParamInfoNative
{
    /// <summary>
    /// Strings arrive as nint pointers, not inline text, so reading a name means marshaling from
    /// the address.
    /// </summary>
    public nint StringId;
    public nint DisplayName;
    public float MinValue;
    public float MaxValue;
    public float DefaultValue;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct KwInstrumentInfoNative
{
    public nint Name;
    public nint Category;
    public nint Complexity;
    public int NumTags;
    public nint Tags;
}

/// <summary>
/// There is no StructLayout attribute here, but C# structs default to sequential layout anyway.
/// </summary>
public struct KwMidiEvent
{
    public byte Type;
    public byte Channel;
    public byte Data1;
    public float Value;
    public int Offset;
    public int DurationSamples;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct NativeGeneratedMidi
{
    public int TrackId;
    public int IsNoteOn;
    public int Note;
    public float Velocity;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct NativeMeter
{
    public float PeakL;
    public float PeakR;
    public float RmsL;
    public float RmsR;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal unsafe struct PluginKeyswitchNative
{
    /// <summary>
    /// Title is a 128-byte inline buffer, unlike the pointer-based names in the Kw structs above.
    /// </summary>
    public fixed byte Title[128];
    public int Note;
}
