using System.Collections.Generic;

namespace Tortarix.Projects.Serialization.TrackSections.Data;

#region Voice track tdata

/// <summary>A point on one of a voice layer's curves (<see cref="TrackSections.VoiceLayer"/>).</summary>
internal record VoiceCurvePointDto(double TimeSeconds, double Value);

/// <summary>A voice track's reference take (<see cref="TrackSections.VoiceSound.Reference"/>).</summary>
internal record VoiceTakeDto(
    string FilePath,
    double SampleRate = 0,
    long FrameCount = 0,
    double Bpm = 120);

/// <summary>A voice track's target melody note (<see cref="TrackSections.VoiceSound.Notes"/>).</summary>
internal record VoiceNoteDto(
    int MidiNote,
    long StartTick,
    long DurationTicks,
    float Correction = 1f);

/// <summary><see cref="TrackSections.VoiceLayer"/> on the wire. Every value has a default.</summary>
internal record VoiceLayerDto(
    string Base = "Sung",
    int IntervalSemitones = 0,
    float CorrectionWeight = 1,
    float Smoothness = 0,
    float GainDb = 0,
    float Pan = 0,
    string Timbre = "Natural",
    List<VoiceCurvePointDto>? Formant = null,
    List<VoiceCurvePointDto>? Level = null,
    float DetuneCents = 0,
    string Carrier = "Saw",
    float CarrierNoiseMix = 0,
    float EnvelopeMs = 0,
    int BandCount = 0,
    float BandQ = 0);

#endregion
