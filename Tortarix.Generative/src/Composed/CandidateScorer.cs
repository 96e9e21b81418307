/*
 * Scores each candidate MIDI pitch in a ladder by multiplying five independent weights, added as
 * logarithms. The weights are distance to a motif target, chord-tone membership, gap-fill recovery
 * after a leap, fit to a target tension and nearness to the previous note. Score reads the tension
 * curve once and passes that value to ScoreOne for every candidate. The result keeps ladder order
 * and holds one entry per input pitch. SlotContext carries the per-slot inputs, and when a field a
 * weight needs is missing, that weight returns 1.0 and adds nothing to the log sum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Composed;

public readonly record struct ScoredCandidate(int Midi, float LogWeight);

public sealed class CandidateScorer
{
    private readonly Scale _scale;
    private readonly TensionCurve _tensionCurve;
    private readonly float _tensionSigma;
    private readonly float _gapFillStrength;
    private readonly float _proximityLambdaSemitones;
    private readonly int _gapFillThresholdSemitones;

    public CandidateScorer(
        Scale scale,
        TensionCurve tensionCurve,
        float tensionSigma,
        float gapFillStrength,
        int gapFillThresholdSemitones,
        float proximityLambdaSemitones)
    {
        _scale = scale;
        _tensionCurve = tensionCurve;
        // The floors keep both Gaussian and exponential divisors nonzero: sigma stays at least
        // 0.1, lambda at least 0.5, and the leap threshold at least one semitone.
        _tensionSigma = Math.Max(0.1f, tensionSigma);
        _gapFillStrength = Math.Max(0.0f, gapFillStrength);
        _gapFillThresholdSemitones = Math.Max(1, gapFillThresholdSemitones);
        _proximityLambdaSemitones = Math.Max(0.5f, proximityLambdaSemitones);
    }

    public List<ScoredCandidate> Score(IReadOnlyList<int> ladder, SlotContext context)
    {
        var results = new List<ScoredCandidate>(ladder.Count);
        // Phrase position is shared by every candidate in the slot, so the target is computed once
        // rather than per pitch.
        var targetTension = _tensionCurve.EvaluateAt(context.PhrasePosition);

        for (var i = 0; i < ladder.Count; i++)
        {
            var midi = ladder[i];
            var logWeight = ScoreOne(midi, targetTension, context);
            results.Add(new ScoredCandidate(midi, logWeight));
        }

        return results;
    }

    private float ScoreOne(int midi, float targetTension, SlotContext context)
    {
        // Each weight is floored at 1e-6 before the log, so a weight of zero gives about -13.8
        // instead of negative infinity. The sum is therefore the log of the product of the
        // weights.
        var logBase = (float)Math.Log(Math.Max(BaseWeight(midi, context), 1e-6f));
        var logChord = (float)Math.Log(Math.Max(ChordToneWeight(midi, context), 1e-6f));
        var logGapFill = (float)Math.Log(Math.Max(GapFillWeight(midi, context), 1e-6f));
        var logTension = (float)Math.Log(Math.Max(TensionFitWeight(midi, targetTension), 1e-6f));
        var logProximity = (float)Math.Log(Math.Max(ProximityWeight(midi, context), 1e-6f));

        return logBase + logChord + logGapFill + logTension + logProximity;
    }

    private static double BaseWeight(int midi, SlotContext context)
    {
        if (!context.AnchorMidi.HasValue || !context.MotifOffsetSemitones.HasValue)
        {
            return 1.0;
        }

        var desired = context.AnchorMidi.Value + context.MotifOffsetSemitones.Value;
        var distance = Math.Abs(midi - desired);
        // For an anchor of 60 and an offset of +4, the desired pitch is 64. A candidate of 67 is 3
        // away, which gives e^-1 ≈ 0.37.
        return Math.Exp(-distance / 3.0);
    }

    private static double ChordToneWeight(int midi, SlotContext context)
    {
        if (context.Chord is null)
        {
            return 1.0;
        }

        var pitch = MidiToPitchClass(midi);
        var isChordTone = context.Chord.PitchClasses().Contains(pitch);

        // On strong beats the chord-tone preference is 6:1 (3.0 against 0.5). On weak beats it is
        // only 1.2:1.
        if (context.IsStrongBeat)
        {
            return isChordTone ? 3.0 : 0.5;
        }

        return isChordTone ? 1.2 : 1.0;
    }

    private double GapFillWeight(int midi, SlotContext context)
    {
        if (!context.PreviousMidi.HasValue)
        {
            return 1.0;
        }

        // A missing interval counts as 0, which is always within the threshold, so the weight
        // stays neutral.
        var previousInterval = context.PreviousInterval ?? 0;
        if (Math.Abs(previousInterval) <= _gapFillThresholdSemitones)
        {
            return 1.0;
        }

        var direction = midi - context.PreviousMidi.Value;
        if (direction == 0)
        {
            return 1.0;
        }

        var isStepwise = Math.Abs(direction) <= 2;
        var isContraryToPrevious = Math.Sign(direction) != Math.Sign(previousInterval);

        // For a previous leap of +7 and a strength of 0.5, a step down of 1 or 2 semitones scores
        // 2.5. A further same-direction jump of 3 or more scores max(0.05, 0.625) = 0.625. Every
        // other combination returns 1.0.
        if (isContraryToPrevious && isStepwise)
        {
            return 1.0 + 3.0 * _gapFillStrength;
        }

        if (!isContraryToPrevious && !isStepwise)
        {
            return Math.Max(0.05, 1.0 - 0.75 * _gapFillStrength);
        }

        return 1.0;
    }

    private double TensionFitWeight(int midi, float targetTension)
    {
        var pitch = MidiToPitchClass(midi);
        var degree = FindScaleDegree(pitch);
        // An out-of-scale pitch gets degree 0 here. The tension value is capped at 5 and divided
        // by 5, so values of 5 or more map to 1.
        var candidateTension = Math.Min(ScaleDegreeTension.Of(degree, _scale.IsMinor), 5) / 5.0f;
        var delta = candidateTension - targetTension;
        // This is a Gaussian on the tension gap. For a delta of 0.2 and a sigma of 0.2 it gives
        // e^-0.5 ≈ 0.61.
        return Math.Exp(-(delta * delta) / (2.0 * _tensionSigma * _tensionSigma));
    }

    private double ProximityWeight(int midi, SlotContext context)
    {
        if (!context.PreviousMidi.HasValue)
        {
            return 1.0;
        }

        var distance = Math.Abs(midi - context.PreviousMidi.Value);
        // With a lambda of 2, a jump of 4 semitones gives e^-2 ≈ 0.135.
        return Math.Exp(-distance / _proximityLambdaSemitones);
    }

    /// <summary>
    /// Degrees are counted from 1, and 0 means the pitch class matches no degree of the scale.
    /// </summary>
    private int FindScaleDegree(PitchClass pitch)
    {
        for (var degree = 1; degree <= _scale.DegreeCount; degree++)
        {
            if (_scale.GetDegree(degree) == pitch)
            {
                return degree;
            }
        }

        return 0;
    }

    private static PitchClass MidiToPitchClass(int midi)
    {
        // The double modulo keeps negative MIDI values in the range 0 to 11, for example -1 maps
        // to 11.
        return (PitchClass)(((midi % 12) + 12) % 12);
    }
}

public readonly record struct SlotContext
{
    public int? AnchorMidi { get; init; }

    public int? MotifOffsetSemitones { get; init; }

    public int? PreviousMidi { get; init; }

    public int? PreviousInterval { get; init; }

    public Chord? Chord { get; init; }

    public bool IsStrongBeat { get; init; }

    public double PhrasePosition { get; init; }
}
