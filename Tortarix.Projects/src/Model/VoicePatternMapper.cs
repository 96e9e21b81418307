/*
 * Maps a VoicePattern to and from the Track3 DTO. FromTrackPattern turns the melody notes into
 * Segment entries, the optional take into a SongHeader, the render settings into LayoutOptions and
 * each voice layer into VoiceParams. ToTrackPattern rebuilds all of these from the same DTO. Enums
 * are written as their ToString names and read back with Enum.TryParse, which falls back to a
 * fixed default when a name does not parse. Empty collections are written as null and read back as
 * empty, so both forms load the same.
 */
using System.Text.Json;
using App.Json;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;

namespace Model;

/// <summary>Persists a <see cref="VoicePattern"/> as a take header plus melody events and rendered clip.</summary>
internal sealed class VoicePatternMapper : ITrackPatternBinding
{
    /// <summary>Dispatch key.</summary>
    public string Name => typeof(VoicePattern).Name;

    /// <summary>Concrete track type.</summary>
    public Type ModelType => typeof(VoicePattern);

    /// <summary>Serialization DTO type.</summary>
    public Type ValueType => typeof(Track3);

    /// <summary>Converts a loaded voice pattern to DTO.</summary>
    public Node FromTrackPattern(ITrackPattern pattern)
    {
        var voice = (VoicePattern)pattern;
        // Each segment carries the note's correction, looked up by the note's index with a default
        // of 1. A note that never had a correction set is therefore written as 1.
        var notes = new List<Segment>(voice.Melody.Events.Select((note, index) => new Segment(
            note.Note.MidiNote,
            note.StartTick,
            note.DurationTicks,
            voice.Melody.Properties.Get<float>(index, NoteProperties.Correction, 1f))));

        // A missing take or rendered clip is written as null. The layer list is written as null,
        // not as an empty list, when the pattern has no layers.
        return new Track3(
            voice.Name,
            voice.LengthTicks,
            voice.Take is null
                ? null
                : new SongHeader(voice.Take.FilePath, voice.Take.SampleRate, voice.Take.FrameCount, voice.Take.Bpm),
            notes,
            voice.Rendered is null ? null : ClipMapper.ToDto(voice.Rendered),
            ToDto(voice.Params),
            voice.Voices.Count == 0 ? null : voice.Voices.Select(ToDto).ToList());
    }

    /// <summary>Restores a voice pattern from DTO.</summary>
    public ITrackPattern ToTrackPattern(Node dto)
    {
        var dt = (Track3)dto;
        var voice = new VoicePattern(dt.Name, dt.GetOffset());
        var take = dt.GetEffect();
        // A missing header leaves Take unset. Otherwise a VoiceTake is built from the header's
        // title, and the header's remaining three values are set on it.
        if (take is not null)
        {
            voice.Take = new VoiceTake(take.GetTitle())
            {
                SampleRate = take.GetRate(),
                FrameCount = take.GetOffset(),
                Bpm = take.GetTempo(),
            };
        }

        foreach (var note in dt.Notes ?? [])
        {
            voice.Melody.AddNote(new NoteEvent(Note.FromMidi(note.GetNumber()), note.GetStart(), note.GetEnd()));
            // A correction is stored only when it differs from 1, which is the same default the
            // write side reads with. For example, a saved 0.8 is set, while a saved 1.0 leaves the
            // property empty. The index Events.Count - 1 points at the note appended just before.
            if (Math.Abs(note.GetWeight() - 1f) > float.Epsilon)
            {
                voice.Melody.Properties.Set(voice.Melody.Events.Count - 1, NoteProperties.Correction, note.GetWeight());
            }
        }

        var rendered = dt.GetFilter();
        if (rendered is not null)
        {
            voice.Rendered = ClipMapper.ToAudioClip(rendered);
        }

        var parameters = dt.GetMixer();
        if (parameters is not null)
        {
            voice.Params = FromDto(parameters);
        }

        // Layers are added in the order they were saved, and a null list adds none.
        foreach (var layerDto in dt.Voices ?? [])
        {
            voice.Voices.Add(FromDto(layerDto));
        }

        return voice;
    }

    /// <summary>
    /// A curve with no points is written as null, and FromDto turns null back into an empty list.
    /// </summary>
    private static VoiceParams ToDto(VoiceLayer layer)
        => new(
            layer.Base.ToString(),
            layer.IntervalSemitones,
            layer.CorrectionWeight,
            layer.Smoothness,
            layer.GainDb,
            layer.Pan,
            layer.Timbre.ToString(),
            layer.Formant.Count == 0 ? null : layer.Formant.Select(p => new CurvePoint(p.TimeSeconds, p.Semitones)).ToList(),
            layer.Level.Count == 0 ? null : layer.Level.Select(p => new CurvePoint(p.TimeSeconds, p.Level)).ToList(),
            layer.DetuneCents,
            layer.Carrier.ToString(),
            layer.CarrierNoiseMix,
            layer.EnvelopeMs,
            layer.BandCount,
            layer.BandQ);

    /// <summary>
    /// Names that fail to parse fall back to PatternTake, Natural and LiveInput. This way an
    /// unknown enum name loads with a default instead of throwing.
    /// </summary>
    private static VoiceLayer FromDto(VoiceParams dto)
        => new()
        {
            Base = Enum.TryParse<VoiceBase>(dto.GetVoiceName(), out var b) ? b : VoiceBase.PatternTake,
            IntervalSemitones = dto.GetIndex(),
            CorrectionWeight = dto.GetGain(),
            Smoothness = dto.GetPitch(),
            GainDb = dto.GetAttack(),
            Pan = dto.GetRelease(),
            Timbre = Enum.TryParse<VoiceTimbre>(dto.GetStyle(), out var t) ? t : VoiceTimbre.Natural,
            Formant = (dto.Formants ?? []).Select(p => new VoiceFormantPoint(p.GetTime(), p.GetLevel())).ToList(),
            Level = (dto.Levels ?? []).Select(p => new VoiceGainPoint(p.GetTime(), p.GetLevel())).ToList(),
            DetuneCents = dto.GetDepth(),
            Carrier = Enum.TryParse<VoiceCarrier>(dto.GetWaveform(), out var c) ? c : VoiceCarrier.LiveInput,
            CarrierNoiseMix = dto.GetVibrato(),
            EnvelopeMs = dto.GetTension(),
            BandCount = dto.GetSteps(),
            BandQ = dto.GetVolume(),
        };

    private static LayoutOptions ToDto(VoiceRenderParams p)
        => new(
            p.TargetMode.ToString(),
            p.ScaleType.ToString(),
            p.KeyRoot,
            p.Transpose,
            p.AutotuneOn,
            p.Correction,
            p.MaxPullSemitones,
            p.VibratoRetain,
            p.CorrectionSpeedMs,
            p.Strength.ToString());

    /// <summary>
    /// Mode and scale fall back to Scale and Major when their names do not parse.
    /// </summary>
    private static VoiceRenderParams FromDto(LayoutOptions dto)
    {
        var restored = new VoiceRenderParams
        {
            TargetMode = Enum.TryParse<VoiceTargetMode>(dto.Mode, out var mode) ? mode : VoiceTargetMode.Scale,
            ScaleType = Enum.TryParse<VoiceScaleType>(dto.Axis, out var scale) ? scale : VoiceScaleType.Major,
            KeyRoot = dto.Limit,
            Transpose = dto.Count,
            AutotuneOn = dto.Enabled,
            Correction = dto.Scale,
            MaxPullSemitones = dto.Spacing,
            VibratoRetain = dto.Weight,
            CorrectionSpeedMs = dto.Threshold,
        };

        // Strength is applied through RestoreStrength after the object initializer runs. Default
        // is used when the saved name does not parse.
        restored.RestoreStrength(
            Enum.TryParse<VoiceTuningStrength>(dto.Density, out var strength)
                ? strength
                : VoiceTuningStrength.Default);
        return restored;
    }
}
