/*
 * Converts vocal section patterns to and from their wire data. Serialize gathers the take
 * metadata, the pitched notes and the rendered clip through AudioClipMapper. It also gathers the
 * render parameters and the voice layers. Each note's correction is read from the melody's
 * property store by index. Deserialize rebuilds each part and reattaches a correction to the note
 * just added. Enum settings travel as names and fall back to fixed defaults when they fail to
 * parse. Empty lists and absent objects are written as null and read back as empty or unset.
 */
using System.Linq;
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;


namespace Tortarix.Projects.Serialization;

/// <summary>
/// Voice (session-vocal) section serializer — owns the
/// <see cref="VoiceSectionData"/> schema: take metadata; the post-pitch
/// Classic/World note sequence (MidiNote + Start/Duration + Correction);
/// the rendered <see cref="AudioClip"/> (stored in the project bundle); and the render-params
/// envelope. The FilePath is a portable project-relative reference (see
/// <see cref="ProjectService.RelativizePaths"/>).
/// </summary>
internal sealed class VoiceSectionSerializer : ISectionSerializer
{
    public string Discriminator => "Voice";
    public Type PatternType => typeof(VoicePattern);
    public Type DataType => typeof(VoiceSectionData);

    public InstrumentSectionData Serialize(ITrackPattern pattern)
    {
        var vp = (VoicePattern)pattern;
        // A note with no stored correction saves 1, so every saved note carries an explicit
        // number.
        var notes = vp.Melody.Events.Select((e, i) => new VoiceNoteDto(
            e.Note.MidiNote, e.StartTick, e.DurationTicks,
            vp.Melody.Properties.Get<float>(i, NoteProperties.Correction, 1f))).ToList();
        // An empty voice list is written as null. Deserialize treats null as no layers, so both
        // forms load the same.
        return new VoiceSectionData(
            vp.Name, vp.LengthTicks,
            vp.Take is null ? null
                : new VoiceTakeDto(vp.Take.FilePath, vp.Take.SampleRate, vp.Take.FrameCount, vp.Take.Bpm),
            notes,
            vp.Rendered is null ? null : AudioClipMapper.ToDto(vp.Rendered),
            ToParamsDto(vp.Params),
            vp.Voices.Count == 0 ? null : vp.Voices.Select(ToVoiceDto).ToList());
    }

    public ITrackPattern Deserialize(InstrumentSectionData data)
    {
        var vd = (VoiceSectionData)data;
        var v = new VoicePattern(vd.Name, vd.LengthTicks);
        // The take is rebuilt from its file path plus the saved sample rate, frame count and
        // tempo.
        if (vd.Take is { } t)
            v.Take = new VoiceTake(t.FilePath) { SampleRate = t.SampleRate, FrameCount = t.FrameCount, Bpm = t.Bpm };
        foreach (var n in vd.Notes ?? new List<VoiceNoteDto>())
        {
            // Voice notes store no velocity or articulation, so each loaded note gets a fixed 0.8
            // and none.
            v.Melody.AddNote(new NoteEvent(Note.FromMidi(n.MidiNote), n.StartTick, n.DurationTicks, 0.8f, null));
            // A correction of 1 matches the save-side default and is not written to the store. Any
            // other value, such as 0.5, is set on the note just added.
            if (System.Math.Abs(n.Correction - 1f) > float.Epsilon)
                v.Melody.Properties.Set(v.Melody.Events.Count - 1, NoteProperties.Correction, n.Correction);
        }
        if (vd.Rendered is { } r)
            v.Rendered = AudioClipMapper.FromDto(r);
        // Without saved params, the pattern keeps the params its constructor set.
        if (vd.Params is { } p)
            v.Params = FromParamsDto(p);
        // Layers are appended in saved order, so layer order survives the round trip.
        foreach (var lv in vd.Voices ?? new List<VoiceLayerDto>())
            v.Voices.Add(FromVoiceDto(lv));
        return v;
    }

    /// <summary>
    /// Empty formant and level curves are written as null. Base, timbre and carrier are written as
    /// enum names.
    /// </summary>
    private static VoiceLayerDto ToVoiceDto(VoiceLayer v) => new(
        v.Base.ToString(), v.IntervalSemitones, v.CorrectionWeight, v.Smoothness, v.GainDb, v.Pan,
        v.Timbre.ToString(), v.Formant.Count == 0 ? null : v.Formant.Select(p => new VoiceCurvePointDto(p.TimeSeconds, p.Semitones)).ToList(),
        v.Level.Count == 0 ? null : v.Level.Select(p => new VoiceCurvePointDto(p.TimeSeconds, p.Level)).ToList(),
        v.DetuneCents, v.Carrier.ToString(), v.CarrierNoiseMix, v.EnvelopeMs, v.BandCount, v.BandQ);

    /// <summary>
    /// Unparsable base, timbre and carrier names fall back to Auto, Natural and Saw. Null curves
    /// load as empty lists. The wire point's Value carries semitones for formant points and level
    /// for gain points.
    /// </summary>
    private static VoiceLayer FromVoiceDto(VoiceLayerDto v) => new()
    {
        Base = Enum.TryParse<VoiceBase>(v.Base, out var b) ? b : VoiceBase.Auto,
        IntervalSemitones = v.IntervalSemitones,
        CorrectionWeight = v.CorrectionWeight,
        Smoothness = v.Smoothness,
        GainDb = v.GainDb,
        Pan = v.Pan,
        Timbre = Enum.TryParse<VoiceTimbre>(v.Timbre, out var tm) ? tm : VoiceTimbre.Natural,
        Formant = (v.Formant ?? new()).Select(p => new VoiceFormantPoint(p.TimeSeconds, p.Value)).ToList(),
        Level = (v.Level ?? new()).Select(p => new VoiceGainPoint(p.TimeSeconds, p.Value)).ToList(),
        DetuneCents = v.DetuneCents,
        Carrier = Enum.TryParse<VoiceCarrier>(v.Carrier, out var c) ? c : VoiceCarrier.Saw,
        CarrierNoiseMix = v.CarrierNoiseMix,
        EnvelopeMs = v.EnvelopeMs,
        BandCount = v.BandCount,
        BandQ = v.BandQ,
    };

    /// <summary>
    /// Target mode, scale type and strength are written as enum names. The numeric and boolean
    /// settings are copied straight across.
    /// </summary>
    private static VoiceRenderParamsDto ToParamsDto(VoiceRenderParams p) => new(
        p.TargetMode.ToString(), p.ScaleType.ToString(), p.KeyRoot, p.Transpose, p.AutotuneOn,
        p.Correction, p.MaxPullSemitones, p.VibratoRetain, p.CorrectionSpeedMs, p.Strength.ToString());

    /// <summary>
    /// Target mode and scale type fall back to Auto and Major when they fail to parse.
    /// </summary>
    private static VoiceRenderParams FromParamsDto(VoiceRenderParamsDto p)
    {
        var result = new VoiceRenderParams
        {
            TargetMode = Enum.TryParse<VoiceTargetMode>(p.TargetMode, out var tm) ? tm : VoiceTargetMode.Auto,
            ScaleType = Enum.TryParse<VoiceScaleType>(p.ScaleType, out var st) ? st : VoiceScaleType.Major,
            KeyRoot = p.KeyRoot,
            Transpose = p.Transpose,
            AutotuneOn = p.AutotuneOn,
            Correction = p.Correction,
            MaxPullSemitones = p.MaxPullSemitones,
            VibratoRetain = p.VibratoRetain,
            CorrectionSpeedMs = p.CorrectionSpeedMs,
        };
        // Strength is applied through RestoreStrength instead of the object initializer, and falls
        // back to Tight when its name fails to parse.
        result.RestoreStrength(Enum.TryParse<VoiceTuningStrength>(p.Strength, out var strength) ? strength : VoiceTuningStrength.Tight);
        return result;
    }
}
