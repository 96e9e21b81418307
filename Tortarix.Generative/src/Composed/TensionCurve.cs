using System;
using System.Collections.Immutable;

namespace Tortarix.Generative.Composed;

/// <summary>
/// A piecewise-linear curve sampled at evenly spaced positions across a phrase, evaluated at
/// an arbitrary position in [0, 1] by linear interpolation between the two bracketing points.
/// </summary>
public sealed class TensionCurve
{
    private readonly ImmutableArray<float> _base;
    private readonly float _peakPosition;
    private readonly float _peakHeight;

    public TensionCurve(ImmutableArray<float> baseCurve, float peakPosition, float peakHeight)
    {
        // An empty base becomes a flat 0.5 curve, so only the peak bump varies the tension.
        _base = baseCurve.IsDefaultOrEmpty ? ImmutableArray.Create(0.5f, 0.5f, 0.5f, 0.5f) : baseCurve;
        _peakPosition = Math.Clamp(peakPosition, 0f, 1f);
        _peakHeight = Math.Clamp(peakHeight, 0f, 1f);
    }

    /// <summary>
    /// The profile's base curve blended with a triangular peak bump of the curve's peak
    /// height, centred at its peak position — the tension a section's own cadence position
    /// contributes regardless of which base curve its genre carries.
    /// </summary>
    public float EvaluateAt(double phrasePosition)
    {
        double position = Math.Clamp(phrasePosition, 0d, 1d);
        double baseValue = SampleBase(position);

        double distanceFromPeak = Math.Abs(position - _peakPosition);
        // The half-width reaches the farther end, so the bump is never negative anywhere in [0,
        // 1].
        double halfWidth = Math.Max(_peakPosition, 1d - _peakPosition);
        double bump = halfWidth > 0d
            ? Math.Max(0d, 1d - (distanceFromPeak / halfWidth)) * _peakHeight
            : 0d;

        // Blends 60% base with 40% bump: a base of 0.5 plus a full bump of 1 gives 0.7.
        return (float)Math.Clamp((baseValue * 0.6d) + (bump * 0.4d), 0d, 1d);
    }

    private double SampleBase(double phrasePosition)
    {
        if (_base.Length == 1)
        {
            return _base[0];
        }

        // With 4 points and a position of 0.5, scaled is 1.5, which lies halfway between the
        // values at index 1 and index 2.
        double scaled = phrasePosition * (_base.Length - 1);
        int lowerIndex = (int)Math.Floor(scaled);
        if (lowerIndex < 0)
        {
            lowerIndex = 0;
        }

        // At a position of 1, the lower index is pulled back by one so the fraction becomes 1 and
        // lowerIndex + 1 stays within range.
        if (lowerIndex >= _base.Length - 1)
        {
            lowerIndex = _base.Length - 2;
        }

        double fraction = scaled - lowerIndex;
        return (_base[lowerIndex] * (1d - fraction)) + (_base[lowerIndex + 1] * fraction);
    }
}
