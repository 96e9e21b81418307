/*
 * Value types and enums for a vocal tuning engine: note and curve-point records, voice settings in
 * a short and a long form, engine parameters and result codes. Every enum member here has its
 * integer written out, so reordering members cannot change the numbers passed across.
 */
using System.Runtime.InteropServices;

namespace Tortarix.Native;

internal struct VkNote
{
    public double StartBeat;
    public double LengthBeats;
    public int MidiPitch;
    public float Correction;
    public ulong Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct VkVoice
{
    public int Base;
    public int IntervalSemis;
    public float CorrectionWeight;
    public float Smoothness;
    public float GainDb;
    public float Pan;
    public int Engine;
    public int FormantOffset;
    public int FormantCount;
    public uint Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct VkVoice2
{

    public int Base;
    public int IntervalSemis;
    public float CorrectionWeight;
    public float Smoothness;
    public float GainDb;
    public float Pan;
    public int Engine;
    public int FormantOffset;
    public int FormantCount;
    public uint Reserved;
    /// <summary>
    /// The fields above repeat VkVoice in the same order and types, so the first ten fields sit at
    /// the same offsets in both structs; only the fields from here on are new.
    /// </summary>
    public int GainOffset;
    public int GainCount;
    public float DetuneCents;
    public int CarrierWave;
    public float CarrierNoiseMix;
    public float EnvelopeMs;
    public int BandCount;
    public float BandQ;
    public uint Reserved2;
}

internal enum VkTargetBase { Sung = 0, Melody = 1, Auto = 2 }

internal enum VkTimbreEngine { PsolaNatural = 0, Vocoder = 1 }

internal enum VkCarrierWave { Saw = 0, Pulse = 1, Noise = 2 }

internal struct VkParams
{
    public uint StructSize;
    public int TargetMode;
    public int ScaleType;
    public int KeyRoot;
    public int Transpose;
    public int AutotuneOn;
    public float Correction;
    public float MaxPullSemis;
    public float VibratoRetain;
    public float CorrectionSpeedMs;
}

internal struct VkCurvePoint
{
    public double TimeSec;
    public double Value;
}

internal enum VkResult
{
    Ok = 0,
    InvalidArg = 1,
    State = 2,
    Alloc = 3,
    /// <summary>
    /// Cancelled is inserted at 4, so from here on codes sit one above KpResult's: Version is 5
    /// here but 4 there.
    /// </summary>
    Cancelled = 4,
    Version = 5,
    BufferSize = 6,
    Internal = 7,
    Unsupported = 8,
}
