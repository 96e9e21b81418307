using System.Text.Json.Serialization;

namespace Tortarix.Projects.Serialization.TrackSections.Data;

/// <summary>Serialized <c>VoiceRenderParams</c> with optional <see cref="KeyRoot"/> when <see cref="TargetMode"/> is manual.</summary>
internal record VoiceRenderParamsDto(
    string TargetMode = "Auto",
    string ScaleType = "Major",
    int? KeyRoot = null,
    int Transpose = 0,
    bool AutotuneOn = true,
    float Correction = 1f,
    float MaxPullSemitones = 2f,
    float VibratoRetain = 1f,
    float CorrectionSpeedMs = 40f,
    string Strength = "Tight");
