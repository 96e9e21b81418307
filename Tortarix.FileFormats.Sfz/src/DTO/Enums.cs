/*
 * Enumerations give fixed integer values to the SFZ choices held by the DTO records: filter kinds,
 * loop modes, off modes, note triggers, crossfade curves and the kinds of opcode a parsed opcode
 * can carry. Every member is given an explicit number, so reordering members leaves each value
 * unchanged. Only the filter type has a negative member, which stands for no filter stage.
 */
namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>
/// Basic filter types.
/// </summary>
public enum SfzFilterType
{
    /// <summary>
    /// Values 0 to 5 are the numbers the native sampler receives for each filter kind, so
    /// renumbering any of them changes which filter it runs.
    /// </summary>
    Lpf2p = 0,
    Lpf1p = 1,
    Hpf2p = 2,
    Hpf1p = 3,
    Bpf2p = 4,
    Brf2p = 5,
    /// <summary>No filter. Outside 0..5 so the native sampler, which receives the number, treats the stage as off.</summary>
    None = -1
}

/// <summary>
/// Loop types.
/// </summary>
public enum LoopMode
{
    NoLoop = 0,
    LoopContinuous = 1,
    LoopSustain = 2,
    OneShot = 3
}

/// <summary>
/// Off modes.
/// </summary>
public enum OffMode
{
    Fast = 0,
    Normal = 1,
    Time = 2
}

/// <summary>
/// Types of parameterized opcodes available in the SFZ file format.
/// </summary>
public enum OpCodeType
{
    /// <summary>
    /// Values run from 0 to 107 with no gaps or repeats. SfzFile keeps opcode names that match no
    /// member here as plain strings in its UnmappedOpcodes set.
    /// </summary>
    Sample = 0,
    LoKey = 1,
    HiKey = 2,
    Key = 3,
    PitchKeyCenter = 4,
    Transpose = 5,
    Tune = 6,
    LoVel = 7,
    HiVel = 8,
    LoProg = 9,
    HiProg = 10,
    Volume = 11,
    Amplitude = 12,
    Pan = 13,
    AmpVeltrack = 14,
    AmpegAttack = 15,
    AmpegDecay = 16,
    AmpegSustain = 17,
    AmpegRelease = 18,
    LoopMode = 19,
    LoopStart = 20,
    LoopEnd = 21,
    Trigger = 22,
    SeqLength = 23,
    SeqPosition = 24,
    LoRand = 25,
    HiRand = 26,
    AmpRandom = 27,
    GlobalLabel = 28,
    MasterLabel = 29,
    GroupLabel = 30,
    RegionLabel = 31,
    DefaultPath = 32,
    GlobalVolume = 33,
    MasterVolume = 34,
    GroupVolume = 35,
    Offset = 36,
    OffsetRandom = 37,
    End = 38,
    ExclusiveGroup = 39,
    OffBy = 40,
    OffMode = 41,
    OffTime = 42,
    RtDecay = 43,
    LoCc = 44,
    HiCc = 45,
    XfInLoCc = 46,
    XfInHiCc = 47,
    XfOutLoCc = 48,
    XfOutHiCc = 49,
    XfCcCurve = 50,
    SwLoKey = 51,
    SwHiKey = 52,
    SwLast = 53,
    SwDefault = 54,
    SwLabel = 55,
    AmpVelcurve = 56,
    NotePolyphony = 57,
    AmpegHold = 58,
    Pitch = 59,
    FilType = 60,
    Cutoff = 61,
    Resonance = 62,
    FilKeytrack = 63,
    FilKeycenter = 64,
    FilVeltrack = 65,
    Eq1Freq = 66,
    Eq1Bw = 67,
    Eq1Gain = 68,
    Eq2Freq = 69,
    Eq2Bw = 70,
    Eq2Gain = 71,
    Eq3Freq = 72,
    Eq3Bw = 73,
    Eq3Gain = 74,
    AmpegVel2Attack = 75,
    AmpegVel2Decay = 76,
    AmpKeytrack = 77,
    AmpKeycenter = 78,
    Delay = 79,
    DelayRandom = 80,
    XfInLoVel = 81,
    XfInHiVel = 82,
    XfOutLoVel = 83,
    XfOutHiVel = 84,
    BendUp = 85,
    BendDown = 86,
    PitchKeytrack = 87,
    PitchRandom = 88,
    PitchVeltrack = 89,
    GroupTune = 90,
    SustainCc = 91,
    Fil2Type = 92,
    Cutoff2 = 93,
    Resonance2 = 94,
    Width = 95,
    AmpegReleaseShape = 96,
    AmpegDynamic = 97,
    FilegDepth = 98,
    SampleCount = 99,
    OffsetCc = 100,
    OffsetCcSfz = 101,
    FilterRandom = 102,
    GlobalTune = 103,
    BendSmooth = 104,
    MidiTransposition = 105,
    /// <summary>
    /// Cc is one member for every controller, so the controller number of a Cc opcode cannot be
    /// held in this enumeration and has to be stored elsewhere.
    /// </summary>
    Cc = 106,
    Label = 107
}

/// <summary>
/// Cross-fading CC curves.
/// </summary>
public enum XfCcCurveType
{
    Gain = 0,
    Power = 1,
}

/// <summary>
/// Note triggers.
/// </summary>
public enum Trigger
{
    Attack = 0,
    Release = 1,
    ReleaseKey = 2,
    First = 3,
    Legato = 4
}
