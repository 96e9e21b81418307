/*
 * Turns a seed rhythmic cell and pitch motif into bar-by-bar note events on a ladder of in-range
 * scale pitches. Generate builds the ladder once, then walks the pattern one bar at a time,
 * carrying the current cell, the current motif and an unbiased anchor pitch from bar to bar. For
 * each bar after the first it samples a transition, which may re-anchor through ChooseChordAnchor
 * or resample through SampleFresh. It then shifts the anchor with ApplyTensionBias and hands both
 * anchors to EmitBar. EmitBar maps ladder offsets to pitches, passes each pitch through the chord
 * gate and shapes its duration. The helpers treat the ladder as ascending MIDI numbers and work on
 * positions within it.
 */
using Tortarix.Generative.Motif;
using Tortarix.Generative.Phrasing;
using Tortarix.Generative.Selection;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative;

/// <summary>
/// Melody generator that follows a developing <see cref="PitchMotif"/>. Before each bar after the first, a temperature-sampled transition either repeats the
/// current motif, re-anchors it on the bar's chord, or replaces it with a freshly sampled motif and rhythm. The motif's offsets are applied on the scale
/// ladder relative to the bar's anchor, so its contour is kept wherever the anchor sits.
/// </summary>
/// <remarks>
/// Generation operates on the scale ladder, not semitone arithmetic. A tiny configurable perturbation occasionally nudges a single motif offset for human feel.
/// <para>
/// Each note is checked against the active chord; notes the gate rejects snap to the nearest chord tone on the ladder.
/// </para>
/// </remarks>
public sealed class MotifMelodyGenerator : IMelodyGenerator
{
    /// <summary>
    /// This is the only field; all per-call state lives in Generate's locals.
    /// </summary>
    private readonly MotifGeneratorOptions _options;

    /// <summary>Creates a motif generator using the supplied construction options.</summary>
    public MotifMelodyGenerator(MotifGeneratorOptions options)
    {
        _options = options;
    }

    /// <inheritdoc />
    public IReadOnlyList<NoteEvent> Generate(GenerationContext context, Random random)
    {
        // The ladder holds ascending MIDI numbers whose pitch class is in the scale; an empty
        // range, or a range with no matching pitch, leaves nothing to emit.
        var ladder = BuildScaleLadder(context);

        if (ladder.Count == 0)
        {
            return Array.Empty<NoteEvent>();
        }

        var ticksPerBar = SequencerClock.TicksPerBar;
        // Null slots become an empty list; wherever no chord comes back, the scale root stands in
        // for the chord root.
        var slots = _options.HarmonicSlots ?? Array.Empty<HarmonicSlot>();

        var currentCell = _options.SeedCell;
        var currentMotif = _options.SeedMotif;

        // Pick a start around the ladder's middle so the motif has room to develop before falling off either end.
        var startIndex = ladder[ladder.Count / 2];
        var firstChord = HarmonicSlot.ActiveChordAt(slots, 0);
        var firstChordRoot = firstChord?.Root ?? context.Scale.Root;
        // The first anchor is the pitch of the first chord's root class nearest to the central
        // ladder pitch, or the central pitch itself when that class is not on the ladder.
        var unbiasedAnchor = NearestLadderIndexForPitch(ladder, firstChordRoot, startIndex) is { } anchorForRoot ? ladder[anchorForRoot] : startIndex;

        // Temperature-parametrised transition policy: three candidates, softmax-sampled per transition.
        var transitionWeights = _options.TransformationWeights;
        if (transitionWeights.IsDefaultOrEmpty)
        {
            // Pick's result is cast to MotifTransformation, so weight i applies to the enum member
            // whose value is i.
            transitionWeights = System.Collections.Immutable.ImmutableArray.Create(0.1f, 0.7f, 0.2f);
        }

        var results = new List<NoteEvent>();
        var barStart = 0L;
        var barIndex = 0;
        // A trailing partial bar counts as a bar, so 4.5 bars of ticks gives 5.
        var totalBars = Math.Max(1, (int)Math.Ceiling(context.LengthTicks / (double)ticksPerBar));

        while (barStart < context.LengthTicks)
        {
            // The last bar is cut at the pattern end, and EmitBar clamps notes to that end.
            var barEnd = Math.Min(barStart + ticksPerBar, context.LengthTicks);
            var chord = HarmonicSlot.ActiveChordAt(slots, barStart);
            var barTargetPitchClass = chord?.Root ?? context.Scale.Root;

            // The first bar always plays the seed cell and motif at the initial anchor and is
            // never perturbed.
            if (barIndex > 0)
            {
                var transition = (MotifTransformation)SoftmaxSelection.Pick(transitionWeights.AsSpan(), _options.Temperature, random);
                switch (transition)
                {
                    case MotifTransformation.Fresh:
                        (currentCell, currentMotif) = SampleFresh(_options, random);
                        // Fresh and Sequence both move the anchor to the bar's chord root within
                        // the leap bound, pulled toward the central start pitch; Repeat keeps the
                        // old anchor.
                        unbiasedAnchor = ChooseChordAnchor(ladder, barTargetPitchClass, unbiasedAnchor, startIndex);
                        break;
                    case MotifTransformation.Sequence:
                        unbiasedAnchor = ChooseChordAnchor(ladder, barTargetPitchClass, unbiasedAnchor, startIndex);
                        break;
                    case MotifTransformation.Repeat:
                        break;
                }
            }

            // Tension shifts only this bar's anchor, and the unbiased anchor carried forward is
            // left alone, so the bias never accumulates across bars.
            var biasedAnchor = ApplyTensionBias(unbiasedAnchor, ladder, barIndex, totalBars, _options.TensionCurve, _options.MaxLeapScaleSteps);
            // The perturbed copy serves this bar only; currentMotif keeps its offsets, so nudges
            // never add up over bars.
            var motifForBar = barIndex > 0 && random.NextDouble() < _options.PerturbationProbability
                ? PerturbMotif(currentMotif, _options.MaxLeapScaleSteps, random)
                : currentMotif;
            // EmitBar puts the first step on the unbiased anchor and every later step on the
            // biased one.
            EmitBar(results, currentCell, motifForBar, unbiasedAnchor, biasedAnchor, barStart, barEnd, ladder, chord, context.Scale, random);

            barStart = barEnd;
            barIndex++;
        }

        return results;
    }

    /// <summary>
    /// Returns the pitch on the ladder nearest to <paramref name="preferredAnchor"/> whose pitch class is <paramref name="anchorPitch"/> and within
    /// <see cref="MotifGeneratorOptions.MaxLeapScaleSteps"/> ladder positions of <paramref name="previousAnchor"/>. Falls back to the globally nearest ladder
    /// position with the matching pitch class, then to the previous anchor unchanged when the pitch class isn't on the ladder at all.
    /// </summary>
    private int ChooseChordAnchor(IReadOnlyList<int> ladder, PitchClass anchorPitch, int previousAnchor, int preferredAnchor)
    {
        // At least one ladder position of movement is allowed, even when MaxLeapScaleSteps is zero
        // or negative.
        var maxStepBound = Math.Max(1, _options.MaxLeapScaleSteps);
        // The leap window is counted in ladder positions around the entry nearest the old anchor.
        // Candidates inside the window are ranked by semitone distance to preferredAnchor.
        var previousIndex = NearestLadderIndex(ladder, previousAnchor);

        var bestIndex = -1;
        var bestDistance = int.MaxValue;
        for (var index = 0; index < ladder.Count; index++)
        {
            if (MidiToPitchClass(ladder[index]) != anchorPitch || Math.Abs(index - previousIndex) > maxStepBound)
            {
                continue;
            }

            var d = Math.Abs(ladder[index] - preferredAnchor);
            // Strict less-than keeps the lower ladder position on a tie, so candidates 6 semitones
            // below and 6 above preferredAnchor resolve to the lower one.
            if (d < bestDistance)
            {
                bestDistance = d;
                bestIndex = index;
            }
        }
        if (bestIndex >= 0)
        {
            return ladder[bestIndex];
        }

        // When no chord root lies inside the window, the one nearest preferredAnchor anywhere on
        // the ladder is used, even if that leap exceeds the bound.
        if (NearestLadderIndexForPitch(ladder, anchorPitch, preferredAnchor) is { } globalIndex)
        {
            return ladder[globalIndex];
        }

        return previousAnchor;
    }

    private static int ApplyTensionBias(int anchorMidi, IReadOnlyList<int> ladder, int barIndex, int totalBars, System.Collections.Immutable.ImmutableArray<float> tensionCurve, int maxStepBound)
    {
        // Interpolation needs two points, so a one-value curve is ignored, just like an empty one.
        if (tensionCurve.IsDefaultOrEmpty || tensionCurve.Length < 2 || ladder.Count == 0)
        {
            return anchorMidi;
        }

        // Progress runs from 0 on the first bar to 1 on the last; a one-bar pattern reads the
        // curve's first value.
        var progress = totalBars > 1 ? (double)barIndex / (totalBars - 1) : 0.0;
        var lerpIndex = progress * (tensionCurve.Length - 1);
        var lowerIndex = (int)Math.Floor(lerpIndex);
        if (lowerIndex < 0)
        {
            lowerIndex = 0;
        }

        if (lowerIndex >= tensionCurve.Length - 1)
        {
            // At progress 1 the lower index would land on the last point. Stepping it back one
            // leaves a fraction of 1, so the last curve value is used exactly.
            lowerIndex = tensionCurve.Length - 2;
        }

        var fraction = lerpIndex - lowerIndex;
        var tension = tensionCurve[lowerIndex] * (1.0 - fraction) + tensionCurve[lowerIndex + 1] * fraction;
        // Tension 0.5 gives no shift, 1.0 gives +maxStepBound positions and 0.0 gives
        // -maxStepBound. Example: curve {0.5, 1.0}, 3 bars, bound 5; bar 1 has progress 0.5 and
        // tension 0.75, and 0.25*2*5 = 2.5 rounds to even, giving 2 steps up.
        var rawSteps = (int)Math.Round((tension - 0.5) * 2.0 * maxStepBound);
        if (rawSteps == 0)
        {
            return anchorMidi;
        }

        var currentIndex = NearestLadderIndex(ladder, anchorMidi);
        // The shifted position is clamped to the ladder, so an anchor near either end moves less
        // than asked.
        var targetIndex = Math.Clamp(currentIndex + rawSteps, 0, ladder.Count - 1);
        return ladder[targetIndex];
    }

    private void EmitBar(List<NoteEvent> events, RhythmicCell cell, PitchMotif motif, int unbiasedAnchorMidi, int biasedAnchorMidi, long barStart, long barEnd, IReadOnlyList<int> ladder, Chord? chord, Scale scale, Random random)
    {
        // A bar with an empty cell or an empty motif emits nothing but still uses up its time.
        if (cell.Count == 0 || motif.Count == 0)
        {
            return;
        }

        var unbiasedAnchorIndex = NearestLadderIndex(ladder, unbiasedAnchorMidi);
        var biasedAnchorIndex = NearestLadderIndex(ladder, biasedAnchorMidi);
        // Beat strength here is classified against a fixed 480-tick beat.
        var ticksPerBeat = 480L;
        var ticksPerBar = SequencerClock.TicksPerBar;

        var cursor = barStart;
        // Steps beyond the shorter of cell and motif are dropped. A bar whose durations run out
        // early stays silent to its end.
        var bound = Math.Min(cell.Count, motif.Count);
        // The classifier sees degree 0 and MIDI -1 before each bar's first note, so movement
        // context does not carry across bars.
        var previousDegree = 0;
        var previousMidi = -1;
        for (var stepIndex = 0; stepIndex < bound && cursor < barEnd; stepIndex++)
        {
            var duration = cell.Durations[stepIndex];
            var offset = motif.Offsets[stepIndex];
            var clampedDuration = Math.Min(duration, barEnd - cursor);
            // A zero or negative cell duration also ends the bar here.
            if (clampedDuration <= 0)
            {
                break;
            }

            var tickInBar = cursor - barStart;
            var beatStrength = GetBeatStrength(tickInBar, ticksPerBeat, ticksPerBar);
            var bias = stepIndex == 0 ? unbiasedAnchorIndex : biasedAnchorIndex;
            var anchorForStep = stepIndex == 0 ? unbiasedAnchorMidi : biasedAnchorMidi;
            // Offsets count ladder positions, not semitones: anchor index 10 with offset -3 reads
            // ladder[7]. Positions past either end are clamped to that end.
            var intended = bias + offset;
            if (intended < 0)
            {
                intended = 0;
            }

            if (intended >= ladder.Count)
            {
                intended = ladder.Count - 1;
            }

            // The gate may swap the pitch for a chord tone; the degree and movement below are
            // computed from the pitch actually played.
            var resolved = ResolveAgainstGate(ladder[intended], ladder, clampedDuration, beatStrength, chord, anchorForStep, random);
            var pitchClass = MidiToPitchClass(resolved);
            var resolvedDegree = FindScaleDegree(pitchClass, scale);
            var phraseFunction = DegreeFunctionClassifier.FunctionOf(resolvedDegree, scale.IsMinor);
            var movement = MelodyMovementClassifier.Classify(previousDegree, resolvedDegree, previousMidi, resolved, scale.DegreeCount);
            var shaped = DurationShaper.DurationFor(phraseFunction, movement, clampedDuration);
            // Shaping may shorten a note but never stretches it past its slot.
            var emittedDuration = Math.Min(shaped, clampedDuration);
            var octave = MidiToOctave(resolved);
            var note = new Note(pitchClass, octave);
            // Every note gets the same velocity of 0.8.
            events.Add(new NoteEvent(note, cursor, emittedDuration, 0.8f));

            previousDegree = resolvedDegree;
            previousMidi = resolved;
            // The cursor advances by the full slot, not the emitted length, so shortened notes
            // leave rests and later steps stay on the cell's grid.
            cursor += clampedDuration;
        }
    }

    /// <summary>
    /// Returns the 1-based degree whose pitch class matches, or 0 when no degree matches.
    /// </summary>
    private static int FindScaleDegree(PitchClass pitch, Scale scale)
    {
        for (var degree = 1; degree <= scale.DegreeCount; degree++)
        {
            if (scale.GetDegree(degree) == pitch)
            {
                return degree;
            }
        }

        return 0;
    }

    private static int ResolveAgainstGate(int targetMidi, IReadOnlyList<int> ladder, long duration, int beatStrength, Chord? chord, int previousAnchor, Random random)
    {
        var inputs = new CandidateGate.GateInputs(duration, beatStrength, chord);
        // A pitch is kept as-is when there is no chord or when the gate allows it; only a rejected
        // pitch gets snapped.
        if (chord is not null && CandidateGate.Allows(MidiToPitchClass(targetMidi), inputs))
        {
            return targetMidi;
        }

        if (chord is null)
        {
            return targetMidi;
        }

        // Snap to the nearest chord tone on the ladder; keep the target when the ladder holds none.
        var bestMidi = targetMidi;
        var bestDistance = int.MaxValue;
        var chordPitchClasses = chord.PitchClasses();
        // The ladder is ascending, so when two chord tones are equally far the lower wins: target
        // 62 with chord tones 60 and 64 snaps to 60.
        foreach (var midi in ladder)
        {
            if (!chordPitchClasses.Contains(MidiToPitchClass(midi)))
            {
                continue;
            }

            var distance = Math.Abs(midi - targetMidi);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestMidi = midi;
            }
        }

        return bestMidi;
    }

    private static (RhythmicCell Cell, PitchMotif Motif) SampleFresh(MotifGeneratorOptions options, Random random)
    {
        var seedCell = options.SeedCell;
        var seedMotif = options.SeedMotif;
        var maxStepBound = Math.Max(1, options.MaxLeapScaleSteps);

        // A TargetStepsPerBar of 0 becomes 1, and 20 becomes 16.
        var stepCount = options.TargetStepsPerBar is { } targetStepsPerBar ? Math.Clamp(targetStepsPerBar, 1, 16) : seedMotif.Count;

        var offsetsBuilder = System.Collections.Immutable.ImmutableArray.CreateBuilder<int>(stepCount);
        for (var stepIndex = 0; stepIndex < stepCount; stepIndex++)
        {
            offsetsBuilder.Add(SampleOffset(options.ContourBias, maxStepBound, stepIndex, stepCount, random));
        }

        var rhythmWeights = options.RhythmWeights;
        System.Collections.Immutable.ImmutableArray<long> durations;
        // Weighted sampling needs at least one positive weight; all-zero or all-negative weights
        // fall back to rotating the seed durations.
        if (!rhythmWeights.IsDefaultOrEmpty && rhythmWeights.Any(static w => w > 0f))
        {
            // This path can stop short of stepCount, leaving more offsets than durations; EmitBar
            // then plays only as many steps as there are durations.
            durations = SampleWeightedDurations(options.RhythmWeights, stepCount, random);
        }
        else
        {
            // The rotation starts the seed's durations at a random position and wraps around.
            // Example: seed {480, 240, 240}, rotation 1 and four steps give {240, 240, 480, 240}.
            var durationRotation = random.Next(seedCell.Count);
            var durationsBuilder = System.Collections.Immutable.ImmutableArray.CreateBuilder<long>(stepCount);
            for (var stepIndex = 0; stepIndex < stepCount; stepIndex++)
            {
                durationsBuilder.Add(seedCell.Durations[(stepIndex + durationRotation) % seedCell.Count]);
            }

            durations = durationsBuilder.MoveToImmutable();
        }

        return (new RhythmicCell(durations), new PitchMotif(offsetsBuilder.MoveToImmutable()));
    }

    private static int SampleOffset(MotifContourBias bias, int bound, int stepIndex, int stepCount, Random random)
    {
        switch (bias)
        {
            case MotifContourBias.Symmetric:
                // Random.Next excludes its upper bound, hence the +1 on each upper bound here.
                return random.Next(-bound, bound + 1);

            case MotifContourBias.Ascending:
                return random.Next(0, bound + 1);

            case MotifContourBias.Descending:
                return random.Next(-bound, 1);

            case MotifContourBias.Arch:
                {
                    // Narrow near the ends, wide in the middle: max bound at the centre, scaled toward 1 at the extremes.
                    var centre = Math.Max(1, stepCount - 1) / 2.0;
                    var distance = Math.Abs(stepIndex - centre);
                    // Example with five steps and bound 5: centre is 2, so steps 0 and 4 draw from
                    // [0,1], step 1 from [0,2] (2.5 rounds to even) and step 2 from [0,5]. Arch
                    // offsets are never negative.
                    var scaled = Math.Max(1, (int)Math.Round(bound * (1.0 - distance / Math.Max(1.0, centre))));
                    return random.Next(0, scaled + 1);
                }

            // Offsets are relative to the bar's anchor, so the sign alternates around that anchor;
            // a zero draw on either side breaks the alternation.
            case MotifContourBias.Wave:
                // Alternate sign with each step — direction flip on every note.
                return stepIndex % 2 == 0 ? random.Next(0, bound + 1) : random.Next(-bound, 1);

            case MotifContourBias.Flat:
                {
                    // Mostly small steps: half the bound, so the contour wanders within a narrow range.
                    var narrow = Math.Max(1, bound / 2);
                    // Bound 5 narrows to [-2, 2], and bounds 1 to 3 all give [-1, 1].
                    return random.Next(-narrow, narrow + 1);
                }

            default:
                // Any other bias value falls back to the symmetric range.
                return random.Next(-bound, bound + 1);
        }
    }

    private static System.Collections.Immutable.ImmutableArray<long> SampleWeightedDurations(System.Collections.Immutable.ImmutableArray<float> weights, int stepCount, Random random)
    {
        var ticksPerBar = SequencerClock.TicksPerBar;
        // The budget leaves at least 240 ticks of the bar uncovered, unless a 120-tick fallback
        // overshoots it.
        var budget = ticksPerBar - 240L;
        var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<long>(stepCount);
        var accumulated = 0L;
        for (var stepIndex = 0; stepIndex < stepCount; stepIndex++)
        {
            // Temperature is fixed at 1.0 here whatever the options say. Indices past the grid are
            // clamped, so any weight beyond the fifth maps to 1920.
            var index = Math.Clamp(SoftmaxSelection.Pick(weights.AsSpan(), 1.0f, random), 0, DurationGrid.Length - 1);

            var duration = DurationGrid[index];
            var remaining = budget - accumulated;
            if (remaining <= 0)
            {
                break;
            }

            if (duration > remaining)
            {
                // A duration that does not fit is cut to 120, which can still overshoot a
                // remainder under 120; the next step then finds no budget and stops.
                duration = 120L;
            }

            builder.Add(duration);
            accumulated += duration;
        }

        if (builder.Count == 0)
        {
            // Reached when no step fits, for example when a bar is 240 ticks or shorter; a single
            // 240-tick step is returned so the cell is never empty.
            return System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(new[] { 240L });
        }

        return builder.ToImmutable();
    }

    private static PitchMotif PerturbMotif(PitchMotif motif, int maxStepBound, Random random)
    {
        if (motif.Count == 0)
        {
            return motif;
        }

        // The work happens on a copy, so the caller's motif keeps its offsets.
        var offsets = motif.Offsets.ToArray();
        var index = random.Next(offsets.Length);
        var sign = random.Next(2) == 0 ? -1 : 1;
        var clampBound = Math.Max(1, maxStepBound);
        // The clamp also pulls offsets already beyond the bound inward: offset 7 with bound 5
        // becomes 5 whichever sign is drawn.
        offsets[index] = Math.Clamp(offsets[index] + sign, -clampBound, clampBound);
        return new PitchMotif(System.Collections.Immutable.ImmutableArray.Create(offsets));
    }

    private static List<int> BuildScaleLadder(GenerationContext context)
    {
        var ladder = new List<int>();
        // Both ends are inclusive, and the upward loop keeps the ladder ascending, which the tie
        // rules in the nearest-pitch searches rely on.
        for (var midi = context.LowMidi; midi <= context.HighMidi; midi++)
        {
            if (context.Scale.Contains(MidiToPitchClass(midi)))
            {
                ladder.Add(midi);
            }
        }

        return ladder;
    }

    private static int NearestLadderIndex(IReadOnlyList<int> ladder, int anchorMidi)
    {
        // Returns 0 on an empty ladder; on ties the lower index wins.
        var bestIndex = 0;
        var bestDistance = int.MaxValue;
        for (var i = 0; i < ladder.Count; i++)
        {
            var d = Math.Abs(ladder[i] - anchorMidi);
            if (d < bestDistance)
            {
                bestDistance = d;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    private static int? NearestLadderIndexForPitch(IReadOnlyList<int> ladder, PitchClass pitch, int referenceMidi)
    {
        var bestIndex = -1;
        var bestDistance = int.MaxValue;
        for (var i = 0; i < ladder.Count; i++)
        {
            if (MidiToPitchClass(ladder[i]) != pitch)
            {
                continue;
            }

            var d = Math.Abs(ladder[i] - referenceMidi);
            if (d < bestDistance)
            {
                bestDistance = d;
                bestIndex = i;
            }
        }

        // Returns null rather than -1 when the pitch class is absent, which callers test with a
        // property pattern.
        return bestIndex < 0 ? null : bestIndex;
    }

    private static PitchClass MidiToPitchClass(int midi)
    {
        // Adding 12 before the second modulo maps negative values into 0 to 11, so -1 gives 11.
        return (PitchClass)((midi % 12 + 12) % 12);
    }

    private static int MidiToOctave(int midi)
    {
        // MIDI 60 gives octave 4, the convention in which middle C is C4.
        return (midi / 12) - 1;
    }

    private static int GetBeatStrength(long tickInBar, long ticksPerBeat, long ticksPerBar)
    {
        // 0 = downbeat, 1 = beat, 2 = eighth, 3 = weak/off
        if (tickInBar % ticksPerBar == 0)
        {
            return 0;
        }

        // Inside a bar only tick 0 is a downbeat. With 480-tick beats, 960 is a beat, 720 an
        // eighth and 120 weak.
        if (tickInBar % ticksPerBeat == 0)
        {
            return 1;
        }

        if (tickInBar % (ticksPerBeat / 2) == 0)
        {
            return 2;
        }

        return 3;
    }

    /// <summary>
    /// Pairs by index with RhythmWeights: weight i applies to DurationGrid[i].
    /// </summary>
    private static readonly long[] DurationGrid = { 120L, 240L, 480L, 960L, 1920L };
}
