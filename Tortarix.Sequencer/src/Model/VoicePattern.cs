namespace Tortarix.Sequencer.Model;

/// <summary>
/// The editable content of a vocal track: a recording plus the derived melody
/// analysis that drives per-note Autotune. Mirrors <see cref="Guitar.GuitarSectionPattern"/>
/// for per-section take ownership.
/// </summary>
public sealed class VoicePattern : ITrackPattern
{
    /// <summary>
    /// Null until a take is recorded or imported; Clone handles the null case.
    /// </summary>
    public VoiceTake Take { get; set; }

    /// <summary>The detected melody, expressed in <see cref="Pattern"/> terms so the existing note-editing commands apply unchanged.</summary>
    public Pattern Melody { get; private set; }

    /// <summary>The render-time correction and vibrato parameters; transposition lives here too, not in <see cref="Melody"/>'s pitches.</summary>
    public VoiceRenderParams Params { get; set; } = new();

    /// <summary>
    /// The extra vocal layers; empty on a single layer, which plays exactly as a section
    /// with no harmonisation at all.
    /// </summary>
    public List<VoiceLayer> Voices { get; private set; } = new();

    /// <summary>
    /// The finished audio.
    /// </summary>
    public AudioClip Rendered { get; set; }

    /// <summary>
    /// The melody starts empty with the section's name and length, so Melody is never null.
    /// </summary>
    public VoicePattern(string name, long lengthTicks)
    {
        Name = name;
        LengthTicks = lengthTicks;
        Melody = new Pattern(name, lengthTicks);
    }

    public string Name { get; set; }
    /// <summary>
    /// Fixed at construction; a different length needs a new pattern.
    /// </summary>
    public long LengthTicks { get; }

    /// <summary>
    /// Deep copy: take, render, parameters, melody and every layer are cloned so edits to the copy
    /// never reach the original.
    /// </summary>
    public ITrackPattern Clone() => new VoicePattern(Name, LengthTicks)
    {
        Take = Take?.Clone(),
        Rendered = Rendered?.Clone(),
        Params = Params.Clone(),
        Melody = (Pattern)Melody.Clone(),
        Voices = Voices.Select(v => v.Clone()).ToList()
    };

    /// <summary>
    /// Only the melody's pitches move; the render-time Transpose in Params is left untouched.
    /// </summary>
    public void Transpose(int semitones) => Melody.Transpose(semitones);
}
