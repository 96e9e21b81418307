namespace Tortarix.Sequencer.Model;

/// <summary>
/// One vocal layer of a <see cref="VoicePattern"/>. Every layer shares the section's own
/// pitch contour; a layer differs only by a constant semitone interval from that shared
/// contour, its own tuning-correction strength and smoothness, and its own gain and
/// stereo pan.
/// </summary>
public sealed class VoiceLayer
{
    /// <summary>Initial body hint for synthetic vocal layers only; ignored by recorded vocals.</summary>
    public VoiceBase Base { get; set; }

    /// <summary>
    /// This layer's constant offset, in semitones, from the section's own contour. Zero
    /// plays the unmodified contour.
    /// </summary>
    public int IntervalSemitones { get; set; }

    /// <summary>How strongly this layer's own correction follows the contour: 0 is natural, 1 is hard.</summary>
    public float CorrectionWeight { get; set; } = 1f;

    /// <summary>
    /// How smoothly this layer's own correction settles to a new note, applied on top of
    /// the render's own shared correction-speed time constant.
    /// </summary>
    public float Smoothness { get; set; }

    /// <summary>
    /// This layer's own constant level offset, immaterial to the shared contour and applied
    /// after the section's own level curve, its brief fade, and (independently) the
    /// section's and the whole song's own fades.
    /// </summary>
    public float GainDb { get; set; }

    /// <summary>
    /// Signed constant stereo-panning offset, in <see langword="[-1, 1]"/>: -1 is hard
    /// left, 0 is the section's own centre, 1 is hard right.
    /// </summary>
    public float Pan { get; set; }

    /// <summary>Timbre coefficients that tilt this layer's continuous spectral envelope.</summary>
    public VoiceTimbre Timbre { get; set; }

    /// <summary>
    /// Signed constant detune, in cents, blended into this layer's own vibrato depth so a
    /// pair or trio of layers visibly beats against one another without any shared vibrato
    /// phase existing between them.
    /// </summary>
    public float DetuneCents { get; set; }

    /// <summary>The source this layer's own output carries: harmonic, breath, growl, or their blend.</summary>
    public VoiceCarrier Carrier { get; set; }

    /// <summary>
    /// Crossfades this layer's own voiced/unvoiced detection: 0 is fully automatic (the
    /// existing recorded-consonant behaviour), 1 is fully forced unvoiced (breath), and
    /// any value between blends the two outputs. Applies to synthetic and recorded audio
    /// alike.
    /// </summary>
    public float CarrierNoiseMix { get; set; }

    /// <summary>
    /// How quickly this layer's own attack, send-off, and consonant-entry gating opens and
    /// closes, from 0 (the existing snappy cadence) to 1 (the slow onset of a slurred,
    /// breathy delivery).
    /// </summary>
    public float EnvelopeMs { get; set; }

    /// <summary>
    /// How many equal-width bands, out of the render's own five-band set, this layer's own
    /// synthetic spectral envelope is confined to: 0 or below leaves every band active (the
    /// existing shaping, unchanged), 1 confines it to the first band alone and so on. Has
    /// no effect at all on a recorded layer.
    /// </summary>
    public int BandCount { get; set; }

    /// <summary>
    /// How concentrated each of this layer's own confined bands is around its own selected
    /// centre frequency; between 0 and 1 inclusive, inert whenever <see cref="BandCount"/>
    /// selects every band.
    /// </summary>
    public float BandQ { get; set; }

    /// <summary>
    /// Formant and Level are assigned by reference, which is sound only while those lists are not
    /// mutated in place; replacing the list on either copy does not affect the other.
    /// </summary>
    public VoiceLayer Clone() => new()
    {
        Base = Base,
        IntervalSemitones = IntervalSemitones,
        CorrectionWeight = CorrectionWeight,
        Smoothness = Smoothness,
        GainDb = GainDb,
        Pan = Pan,
        Timbre = Timbre,
        Formant = Formant,
        Level = Level,
        DetuneCents = DetuneCents,
        Carrier = Carrier,
        CarrierNoiseMix = CarrierNoiseMix,
        EnvelopeMs = EnvelopeMs,
        BandCount = BandCount,
        BandQ = BandQ
    };

    /// <summary>
    /// This layer's own formant-offset breakpoint chain, immaterial to the shared contour
    /// and to every other layer.
    /// </summary>
    public IReadOnlyList<VoiceFormantPoint> Formant { get; set; } = Array.Empty<VoiceFormantPoint>();

    /// <summary>
    /// This layer's own level breakpoint chain, immaterial to the shared contour and to every
    /// other layer.
    /// </summary>
    public IReadOnlyList<VoiceGainPoint> Level { get; set; } = Array.Empty<VoiceGainPoint>();
}
