namespace Tortarix.Sequencer.Model;

/// <summary>
/// How the correction and vibrato rendering treats a <see cref="VoicePattern"/>. "Natural"
/// vs "Hard" selects pre-filled, compatible parameter bundles through
/// <see cref="SetStrength"/> as a convenience, but every parameter stays individually editable.
/// </summary>
public sealed class VoiceRenderParams
{
    /// <summary>Current vs Next-section melodies; recomputes which contour the renderer pulls toward.</summary>
    public VoiceTargetMode TargetMode { get; set; }

    /// <summary>What the detected contour is snapped to before the pull targets are built.</summary>
    public VoiceScaleType ScaleType { get; set; }

    /// <summary>The key the contour/target is computed against; null inherits the song's own key.</summary>
    public int? KeyRoot { get; set; }

    /// <summary>Transposition added on top of <see cref="Model.Track.TransposeSemitones"/> at render time.</summary>
    public int Transpose { get; set; }

    /// <summary>
    /// On by default, with defaults below matching the Tight bundle that SetStrength's default
    /// branch applies.
    /// </summary>
    public bool AutotuneOn { get; set; } = true;

    /// <summary>
    /// Private setter so the level only changes through SetStrength, which also rewrites the
    /// bundle, or RestoreStrength, which does not.
    /// </summary>
    public VoiceTuningStrength Strength { get; private set; } = VoiceTuningStrength.Tight;

    /// <summary>
    /// How strongly pitch is pulled toward the target note, 0-1.
    /// </summary>
    public float Correction { get; set; } = 1f;

    /// <summary>Maximum correction per note, relative to where the source wanted to go.</summary>
    public float MaxPullSemitones { get; set; } = 2f;

    /// <summary>Fraction of natural vibrato kept; 0 = flat target, 1 = effectively untouched.</summary>
    public float VibratoRetain { get; set; } = 0.7f;

    /// <summary>How quickly the correction responds to new note information, in ms.</summary>
    public float CorrectionSpeedMs { get; set; } = 40f;

    /// <summary>
    /// Applies a strength bundle:
    /// <list type="bullet">
    ///   <item><description>Natural: 60% pull, 80 ms speed, 100% vibrato kept, 1.5 semitone max pull.</description></item>
    ///   <item><description>Hard: 100% pull, 5 ms speed, 10% vibrato kept, 3 semitone max pull.</description></item>
    ///   <item><description>Otherwise: 100% pull, 40 ms speed, 70% vibrato kept, 2 semitone max pull.</description></item>
    /// </list>
    /// </summary>
    public void SetStrength(VoiceTuningStrength strength)
    {
        // Recorded first so the level matches the bundle written below.
        Strength = strength;
        switch (strength)
        {
            case VoiceTuningStrength.Natural:
                Correction = 0.6f;
                CorrectionSpeedMs = 80f;
                VibratoRetain = 1f;
                MaxPullSemitones = 1.5f;
                break;
            case VoiceTuningStrength.Hard:
                Correction = 1f;
                CorrectionSpeedMs = 5f;
                VibratoRetain = 0.1f;
                MaxPullSemitones = 3f;
                break;
            // Any level other than Natural or Hard, including Tight, gets these values, which
            // equal the property defaults.
            default:
                Correction = 1f;
                CorrectionSpeedMs = 40f;
                VibratoRetain = 0.7f;
                MaxPullSemitones = 2f;
                break;
        }
    }

    /// <summary>
    /// Records a strength level already applied to the individual parameters above without
    /// re-applying its bundle.
    /// </summary>
    public void RestoreStrength(VoiceTuningStrength strength) => Strength = strength;

    /// <summary>
    /// Strength has a private setter, so it cannot go in the initializer; RestoreStrength sets it
    /// afterwards without overwriting the copied parameters with a bundle.
    /// </summary>
    public VoiceRenderParams Clone()
    {
        var clone = new VoiceRenderParams
        {
            TargetMode = TargetMode,
            ScaleType = ScaleType,
            KeyRoot = KeyRoot,
            Transpose = Transpose,
            AutotuneOn = AutotuneOn,
            Correction = Correction,
            MaxPullSemitones = MaxPullSemitones,
            VibratoRetain = VibratoRetain,
            CorrectionSpeedMs = CorrectionSpeedMs
        };
        // SetStrength here would replace any individually edited values with the bundle's
        // defaults.
        clone.RestoreStrength(Strength);
        return clone;
    }
}
