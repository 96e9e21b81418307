/*
 * Converts audio clips to and from their saved records in both directions. FromDto rebuilds a clip
 * from its file path and start tick, sets trims, gain and duration, then lets ApplyProcessing
 * restore the processing. ToDto flattens the processing (three EQ bands, filter, dynamics, fades,
 * curve, reversal, polarity, pitch) into one record. ToProcessingDto and ApplyProcessing must stay
 * field-for-field in step, or a field present in only one of them is lost on a save/load
 * round-trip.
 */
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects.Serialization;

/// <summary>
/// The single AudioClip <-> DTO mapping (including <see cref="ClipProcessing"/> + its dynamics + EQ bands), used by
/// <see cref="AudioClipSectionSerializer"/> (the project save/load round-trip) — one place to extend when a field is added.
/// </summary>
internal static class AudioClipMapper
{
    public static AudioClipDto ToDto(AudioClip c) => new(
        c.FilePath, c.StartTick, c.TrimStartFrames, c.TrimEndFrames, c.Gain, c.DurationTicks,
        ToProcessingDto(c.Processing));

    public static AudioClip FromDto(AudioClipDto c)
    {
        var clip = new AudioClip(c.FilePath, c.StartTick)
        {
            TrimStartFrames = c.TrimStartFrames, TrimEndFrames = c.TrimEndFrames,
            Gain = c.Gain, DurationTicks = c.DurationTicks
        };
        ApplyProcessing(clip, c.Processing);
        return clip;
    }

    /// <summary>
    /// Returns null when the clip has no processing object, so a clip without processing is saved
    /// without a processing record. The dynamics fields are written flat into the record rather
    /// than as a nested object.
    /// </summary>
    private static ClipProcessingDto? ToProcessingDto(ClipProcessing? p) => p is null ? null : new ClipProcessingDto(
        new ClipEqBandDto(p.Band1.FreqHz, p.Band1.BandwidthOctaves, p.Band1.GainDb),
        new ClipEqBandDto(p.Band2.FreqHz, p.Band2.BandwidthOctaves, p.Band2.GainDb),
        new ClipEqBandDto(p.Band3.FreqHz, p.Band3.BandwidthOctaves, p.Band3.GainDb),
        p.HighPassHz, p.LowPassHz, p.FilterResonanceDb,
        p.Dynamics.GateThresholdDb, p.Dynamics.CompThresholdDb, p.Dynamics.Ratio,
        p.Dynamics.AttackMs, p.Dynamics.ReleaseMs, p.Dynamics.KneeDb,
        p.FadeInMs, p.FadeOutMs, p.Curve, p.Reversed, p.InvertPolarity, p.PitchSemitones);

    private static void ApplyProcessing(AudioClip clip, ClipProcessingDto? dto)
    {
        if (dto is null) return;   // default processing — leave the clip untouched
        // Reached only when the record carries processing, and the processing object obtained here
        // is filled in place.
        var p = clip.GetOrCreateProcessing();
        // A null band in the record keeps whatever band the processing object already holds, while
        // every scalar field below is overwritten unconditionally.
        if (dto.Band1 is { } b1) p.Band1 = new ClipEqBand(b1.FreqHz, b1.BandwidthOctaves, b1.GainDb);
        if (dto.Band2 is { } b2) p.Band2 = new ClipEqBand(b2.FreqHz, b2.BandwidthOctaves, b2.GainDb);
        if (dto.Band3 is { } b3) p.Band3 = new ClipEqBand(b3.FreqHz, b3.BandwidthOctaves, b3.GainDb);
        p.HighPassHz = dto.HighPassHz; p.LowPassHz = dto.LowPassHz; p.FilterResonanceDb = dto.FilterResonanceDb;
        // Dynamics are replaced by a new object rather than edited, so no earlier dynamics value
        // outlives the load.
        p.Dynamics = new ClipDynamics
        {
            GateThresholdDb = dto.GateThresholdDb, CompThresholdDb = dto.CompThresholdDb, Ratio = dto.Ratio,
            AttackMs = dto.AttackMs, ReleaseMs = dto.ReleaseMs, KneeDb = dto.KneeDb
        };
        p.FadeInMs = dto.FadeInMs; p.FadeOutMs = dto.FadeOutMs; p.Curve = dto.Curve;
        p.Reversed = dto.Reversed; p.InvertPolarity = dto.InvertPolarity;
        p.PitchSemitones = dto.PitchSemitones;
    }
}
