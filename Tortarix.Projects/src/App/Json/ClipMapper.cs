/*
 * Converts audio clips to Cue records and back, carrying clip processing in an optional Envelope.
 * Its three point slots hold the EQ bands, and its scalar slots hold the filter, dynamics, fade,
 * curve, reverse, polarity and pitch settings. Each public method hands the processing part to a
 * private helper, so a clip without processing maps to a Cue without one, and back again.
 */
using Tortarix.Sequencer.Model;
using Model;

namespace App.Json;

internal static class ClipMapper
{
    public static Cue ToDto(AudioClip c)
    {
        return new Cue(
            c.FilePath,
            c.StartTick,
            c.TrimStartFrames,
            c.TrimEndFrames,
            c.Gain,
            c.DurationTicks,
            ProcessingToDTO(c.Processing));
    }

    public static AudioClip ToAudioClip(Cue dto)
    {
        // Name and Start go through the constructor, and the other clip fields come from the Cue's
        // Track, Layer, Volume and Duration properties.
        var clip = new AudioClip(dto.Name, dto.Start)
        {
            TrimStartFrames = dto.Track,
            TrimEndFrames = dto.Layer,
            Gain = dto.Volume,
            DurationTicks = dto.Duration
        };

        ApplyProcessingFromDTO(clip, dto.Processing);
        return clip;
    }

    #region Helper Methods
    private static Envelope? ProcessingToDTO(ClipProcessing? p)
    {
        if (p is null)
            return null;

        return new Envelope(
            new Point3D(p.Band1.FreqHz, p.Band1.BandwidthOctaves, p.Band1.GainDb),
            new Point3D(p.Band2.FreqHz, p.Band2.BandwidthOctaves, p.Band2.GainDb),
            new Point3D(p.Band3.FreqHz, p.Band3.BandwidthOctaves, p.Band3.GainDb),
            p.HighPassHz,
            p.LowPassHz,
            p.FilterResonanceDb,
            p.Dynamics.GateThresholdDb,
            p.Dynamics.CompThresholdDb,
            p.Dynamics.Ratio,
            p.Dynamics.AttackMs,
            p.Dynamics.ReleaseMs,
            p.Dynamics.KneeDb,
            p.FadeInMs,
            p.FadeOutMs,
            p.Curve,
            p.Reversed,
            p.InvertPolarity,
            p.PitchSemitones);
    }

    private static void ApplyProcessingFromDTO(AudioClip clip, Envelope? dto)
    {
        if (dto is null)
            return;

        // This line is reached only when an Envelope is present, so a clip read without one never
        // gets a processing object.
        var p = clip.GetOrCreateProcessing();
        
        // A null point leaves that band as GetOrCreateProcessing supplied it. Every field after
        // the three bands is always overwritten, and Dynamics is replaced as a whole rather than
        // merged.
        if (dto.Origin is { } b1)
            p.Band1 = new ClipEqBand(b1.X, b1.Y, b1.Z);
        if (dto.Target is { } b2)
            p.Band2 = new ClipEqBand(b2.X, b2.Y, b2.Z);
        if (dto.Anchor is { } b3)
            p.Band3 = new ClipEqBand(b3.X, b3.Y, b3.Z);

        p.HighPassHz = dto.AttackTime;
        p.LowPassHz = dto.AttackLevel;
        p.FilterResonanceDb = dto.HoldTime;
        p.Dynamics = new ClipDynamics
        {
            GateThresholdDb = dto.MinimumLevel,
            CompThresholdDb = dto.DecayTime,
            Ratio = dto.MaximumLevel,
            AttackMs = dto.Ratio,
            ReleaseMs = dto.Limit,
            KneeDb = dto.Offset
        };

        p.FadeInMs = dto.Delay;
        p.FadeOutMs = dto.Skew;
        p.Curve = dto.Curve;
        p.Reversed = dto.Looping;
        p.InvertPolarity = dto.Reversed;
        p.PitchSemitones = dto.Gain;
    }
    #endregion
}
