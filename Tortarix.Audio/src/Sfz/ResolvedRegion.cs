using Tortarix.FileFormats.Sfz.DTO;

namespace Tortarix.Audio.Sfz;

/// <summary>
/// A single playable region after <see cref="SfzRegionResolver"/> has flattened the
/// SFZ opcode hierarchy (<c>&lt;control&gt;</c> → <c>&lt;group&gt;</c> → <c>&lt;region&gt;</c>)
/// and applied key/velocity/CC selection to pick this region out of the parsed document.
///
/// <para>Strings are absolute (already merged with <see cref="SfzDocument.DefaultPath"/>);
/// numeric fields use the SFZ-spec ranges (cents, dB, percent, normalized 0..1, …) so the
/// runtime can convert them once at configure time.</para>
/// </summary>
public record ResolvedRegion(
    string  SamplePath,
    float   Pan,
    float   Volume,
    int     PitchKeyCenter,
    float   AmpegRelease,           // amp_release in seconds; 0 means no envelope release ramp
    LoopMode LoopMode,
    int     LoopStart,
    int     LoopEnd,
    float   AmpVeltrack = 100f,     // 0..100 percent — 0 disables velocity-driven amplitude
    IReadOnlyList<(int Vel, float DB)>? VelocityCurve = null,
    int?    NotePolyphony = null,
    float   AmpegHold = 0f,
    int     Offset = 0,             // frames into the file where playback starts (0 = beginning)
    int     End = -1,               // last frame to read; -1 / file length means play to the end
    float   PitchCents = 0f,        // signed cents added to the voice's pitch ratio at trigger time
    int     OffsetRandom = 0,       // random frames added to Offset per trigger (0 = disabled)
    float   RtDecay = 0f,           // dB-per-repetition for repeated notes; 0 = no decay
    ResolvedFilter? Filter = null,
    ResolvedVoiceGroup? VoiceGroup = null,
    // Parametric EQ chain (eq1–eq3), stored separately from Filter so a region can carry both.
    ResolvedEq? Eq = null,
    // Per-note amp_keytrack opcodes.
    float   AmpKeytrack = 0f,       // dB boost per note above AmpKeycenter; 0 = disabled
    int     AmpKeycenter = 60,      // MIDI note at which amp_keytrack adds 0 dB (defaults to middle C)
    float   Delay = 0f,
    ResolvedVelCrossfade? VelCrossfade = null,
    float   PitchRandom = 0f,
    float   PitchVeltrack = 0f,
    float   DelayRandom = 0f,
    float   Width = 100f,
    // Release ramp shape. 0 = linear, 100 = constant-power quarter-sine.
    float   AmpegReleaseShape = 0f,
    // Second filter in the chain; the resolver just stores it.
    ResolvedFilter? Filter2 = null
)
{
    /// <summary>The EQ chain, or a bypassed one when the region has none.</summary>
    public ResolvedEq EffectiveEq => Eq ?? ResolvedEq.Bypassed;

    /// <summary>The first filter, or an inactive default when the region has none.</summary>
    public ResolvedFilter EffectiveFilter => Filter ?? new ResolvedFilter(SfzFilterType.None, 0f, 0f, 60, 0, 0);

    /// <summary>The second filter, or an inactive default when the region has none.</summary>
    public ResolvedFilter EffectiveFilter2 => Filter2 ?? new ResolvedFilter(SfzFilterType.None, 0f, 0f, 60, 0, 0);

    /// <summary>The voice group, or an ungrouped default when the region has none.</summary>
    public ResolvedVoiceGroup EffectiveVoiceGroup => VoiceGroup ?? new ResolvedVoiceGroup(0, 0, OffMode.Fast, 0.006f);
}
