/*
 * Holds contour points sorted by time and samples them as a Catmull-Rom spline. Normalized
 * rescales the point times to span 0 to 1. TrimDurations calls SampleAt across each note's span
 * and shortens notes during which the contour drifts too far. The time ordering set up in the
 * constructor is what SampleAt and Normalized depend on when they treat the first and last points
 * as endpoints.
 */
using System;
using System.Collections.Generic;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Contour;

public sealed class PhraseContour
{
    private readonly List<ContourPoint> _points = [];

    public PhraseContour(IEnumerable<ContourPoint> points)
    {
        _points.AddRange(points);
        // List.Sort is not stable, so points that share a time may swap order.
        _points.Sort((a, b) => a.Time.CompareTo(b.Time));
    }

    public IReadOnlyList<ContourPoint> Points => _points;

    public PhraseContour Normalized()
    {
        if (_points.Count < 2)
        {
            return this;
        }

        var startTime = _points[0].Time;
        var timeSpan = _points[^1].Time - startTime;
        if (timeSpan <= 0.0f)
        {
            return this;
        }

        var normalized = new ContourPoint[_points.Count];
        for (var i = 0; i < _points.Count; i++)
        {
            normalized[i] = new ContourPoint(
                (_points[i].Time - startTime) / timeSpan,
                _points[i].Pitch);
        }

        return new PhraseContour(normalized);
    }

    public float SampleAt(float t)
    {
        if (_points.Count == 0)
        {
            return 0.5f;
        }

        if (_points.Count == 1)
        {
            return _points[0].Pitch;
        }

        // If the points do not reach 0 or 1, samples outside them hold the nearest end pitch.
        t = Math.Clamp(t, 0.0f, 1.0f);

        if (t <= _points[0].Time)
        {
            return _points[0].Pitch;
        }

        if (t >= _points[^1].Time)
        {
            return _points[^1].Pitch;
        }

        var segmentIndex = 0;
        for (var i = 0; i < _points.Count - 1; i++)
        {
            if (t >= _points[i].Time && t <= _points[i + 1].Time)
            {
                segmentIndex = i;
                break;
            }
        }

        // At the first and last segments the neighbour indices are clamped, so an endpoint is
        // repeated in place of the missing control point.
        var p0 = _points[Math.Max(0, segmentIndex - 1)];
        var p1 = _points[segmentIndex];
        var p2 = _points[Math.Min(_points.Count - 1, segmentIndex + 1)];
        var p3 = _points[Math.Min(_points.Count - 1, segmentIndex + 2)];

        var segmentDuration = p2.Time - p1.Time;
        var localT = segmentDuration > 0.0f ? (t - p1.Time) / segmentDuration : 0.0f;
        return CatmullRom(p0.Pitch, p1.Pitch, p2.Pitch, p3.Pitch, localT);
    }

    public IReadOnlyList<NoteEvent> TrimDurations(
        IReadOnlyList<NoteEvent> notes,
        long spanTicks,
        float threshold = 0.1f,
        long minDurationTicks = 120L)
    {
        if (notes.Count == 0 || spanTicks <= 0)
        {
            return notes;
        }

        var result = new NoteEvent[notes.Count];
        for (var i = 0; i < notes.Count; i++)
        {
            var note = notes[i];
            // A note starting at 480 in a span of 1920 is sampled at t = 0.25.
            var t = (float)note.StartTick / spanTicks;
            var value = SampleAt(t);

            var endTick = note.StartTick + note.DurationTicks;
            const int samples = 16;
            for (var s = 1; s <= samples; s++)
            {
                var sampleTick = note.StartTick + (note.DurationTicks * s) / samples;
                var sampleT = (float)sampleTick / spanTicks;
                var sampleValue = SampleAt(sampleT);
                if (MathF.Abs(sampleValue - value) > threshold)
                {
                    // The note ends at the last of 16 even sample points that stayed within the
                    // threshold. If the very first sample breaks it, the length becomes 0 and is
                    // then raised to minDurationTicks.
                    endTick = note.StartTick + (note.DurationTicks * (s - 1)) / samples;
                    break;
                }
            }

            // Notes are only ever shortened. If the minimum exceeds the original duration, the
            // note is left unchanged.
            var newDuration = Math.Max(minDurationTicks, endTick - note.StartTick);
            result[i] = newDuration < note.DurationTicks
                ? note with { DurationTicks = newDuration }
                : note;
        }

        return result;
    }

    private static float CatmullRom(float p0, float p1, float p2, float p3, float t)
    {
        var t2 = t * t;
        var t3 = t2 * t;
        // The curve passes through p1 at t = 0 and through p2 at t = 1. Between those points it
        // can overshoot both of them.
        return 0.5f * ((2.0f * p1)
            + (-p0 + p2) * t
            + ((2.0f * p0) - (5.0f * p1) + (4.0f * p2) - p3) * t2
            + (-p0 + (3.0f * p1) - (3.0f * p2) + p3) * t3);
    }
}
