/*
 * Describes how an audio clip section is stored: a named section with a tick length and an
 * optional list of clips. Each clip can carry its own processing settings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Serialization;
using Tortarix.Core.Serialization;

namespace Tortarix.Projects.Serialization.TrackSections.Data;

/// <summary>
/// Clips defaults to null, so a section can be read without any clip list.
/// </summary>
internal record AudioClipSectionData(
    string Name,
    [property: JsonConverter(typeof(CoreTimeConversionConverter<MusicalTimeSpan, long>))]
    long LengthTicks,
    List<AudioClipDto>? Clips = null
) : InstrumentSectionData;

/// <summary>
/// Only the tick fields go through the musical-time converter. Trim values stay in frames and gain
/// stays a plain float.
/// </summary>
internal record AudioClipDto(
    string FilePath,
    [property: JsonConverter(typeof(CoreTimeConversionConverter<MusicalTimeSpan, long>))] long StartTick,
    int TrimStartFrames = 0,
    int TrimEndFrames = -1,
    float Gain = 1f,
    [property: JsonConverter(typeof(CoreTimeConversionConverter<MusicalTimeSpan, long>))] long DurationTicks = 0,

    ClipProcessingDto? Processing = null
);

/// <summary>
/// Any value left out falls back to its default here, such as the −100 dB gate threshold, ratio 1,
/// 10 ms attack and 100 ms release.
/// </summary>
internal record ClipProcessingDto(
    ClipEqBandDto? Band1 = null,
    ClipEqBandDto? Band2 = null,
    ClipEqBandDto? Band3 = null,
    float HighPassHz = 0f,
    float LowPassHz = 0f,
    float FilterResonanceDb = 0f,
    float GateThresholdDb = -100f,
    float CompThresholdDb = 0f,
    float Ratio = 1f,
    float AttackMs = 10f,
    float ReleaseMs = 100f,
    float KneeDb = 0f,
    float FadeInMs = 0f,
    float FadeOutMs = 0f,
    FadeCurve Curve = FadeCurve.Linear,
    bool Reversed = false,
    bool InvertPolarity = false,
    float PitchSemitones = 0f
);
