using System.Collections.Immutable;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.Generative.Strings;

/// <summary>
/// Register centres and range are shared by the initial voicing and the voice leading, so changing
/// one affects every later chord.
/// </summary>
internal static class StringVoicingHelper
{
    /// <summary>
    /// Each voice may move at most this many semitones either side of its centre. For example, the
    /// bass stays within MIDI 42 to 54.
    /// </summary>
    private const int RegisterRange = 6; // semitones
    /// <summary>
    /// Indexed by voice, so voiceCount must be no more than four.
    /// </summary>
    private static readonly int[] RegisterCenters = [48, 60, 67, 72]; // C3, C4, G4, C5

    /// <summary>
    /// Voices a chord across 4 string sections using proper register isolation.
    /// Each voice gets a pitch class from the chord voiced in its specific register.
    /// </summary>
    internal static Note[] VoiceChord(Chord chord, int voiceCount = 4)
    {
        ImmutableArray<PitchClass> pcs = chord.PitchClasses();
        var result = new Note[voiceCount];

        for (int i = 0; i < voiceCount; i++)
        {
            PitchClass pitch;
            // A chord with at least as many pitch classes as voices takes them in order, and the
            // extras beyond the voice count are dropped.
            if (pcs.Length >= voiceCount)
            {
                pitch = pcs[i];
            }
            else
            {
                // A smaller chord doubles the first pitch class in the two lowest voices, then
                // continues cycling. A triad gives 0, 0, 1, 2.
                pitch = i == 0 ? pcs[0] : pcs[(i - 1) % pcs.Length];
            }

            result[i] = NearestInRegister(pitch, RegisterCenters[i]);
        }

        return result;
    }

    /// <summary>
    /// Voices a chord progression for string sections across multiple chords.
    /// Each chord after the first is voice-led from the previous voicing.
    /// </summary>
    internal static Note[][] VoiceChordProgression(
        IReadOnlyList<Sequencer.Model.HarmonicSlot> chords,
        int voiceCount = 4)
    {
        if (chords.Count == 0)
        {
            return [];
        }

        var result = new Note[chords.Count][];
        // Only the first chord is placed by register centre. Every later chord depends on the
        // voicing before it, so voicings must be computed in order.
        result[0] = VoiceChord(chords[0].Chord, voiceCount);

        for (int i = 1; i < chords.Count; i++)
        {
            result[i] = VoiceLeadTo(result[i - 1], chords[i].Chord, voiceCount);
        }

        return result;
    }

    /// <summary>
    /// Creates voicing for nextChord that stays close to the previous voicing.
    /// Each voice picks the nearest pitch class that keeps it in its register.
    /// </summary>
    internal static Note[] VoiceLeadTo(Note[] previous, Chord nextChord, int voiceCount = 4)
    {
        ImmutableArray<PitchClass> nextPcs = nextChord.PitchClasses();
        var result = new Note[voiceCount];

        for (int voice = 0; voice < voiceCount; voice++)
        {
            Note target = previous[voice];
            Note best = target;
            int bestDistance = int.MaxValue;

            for (int i = 0; i < nextPcs.Length; i++)
            {
                // The nearest octave to the previous note is taken first, then rejected if it
                // falls outside this voice's register band.
                Note candidate = NearestTo(nextPcs[i], target.MidiNote);
                int registerCenter = RegisterCenters[voice];
                if (candidate.MidiNote >= registerCenter - RegisterRange &&
                    candidate.MidiNote <= registerCenter + RegisterRange)
                {
                    int distance = Math.Abs(candidate.MidiNote - target.MidiNote);
                    // Strict less-than means ties keep the earlier pitch class in the chord's
                    // order.
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = candidate;
                    }
                }
            }

            // If no candidate fell inside the band, the voice keeps its previous note unchanged,
            // which the pass below checks.
            result[voice] = best;
        }

        // Re-voice in the canonical register any voice left on a pitch outside the next chord
        for (int voice = 0; voice < voiceCount; voice++)
        {
            // Only voices still equal to their previous note are checked. A held common tone
            // stays, and a non-chord tone is reset to its register centre.
            if (result[voice].Equals(previous[voice]))
            {
                // Voice hasn't moved, force it to a valid next pitch
                if (!nextChord.PitchClasses().Contains(result[voice].Pitch))
                {
                    result[voice] = NearestInRegister(nextPcs[voice < nextPcs.Length ? voice : 0], RegisterCenters[voice]);
                }
            }
        }

        return result;
    }

    private static Note NearestInRegister(PitchClass pc, int registerCenter)
    {
        // Find the pitch class nearest to the register center
        return NearestTo(pc, registerCenter);
    }

    private static Note NearestTo(PitchClass pc, int targetMidi)
    {
        int pcValue = (int)pc;
        // Builds the octave of pc just above the rounded target, and below is one octave lower.
        // For example, pc cast to 7 with a target of 60 gives 67 above and 55 below.
        int aboveRaw = ((targetMidi - pcValue + 6) / 12 + 1) * 12 + pcValue;
        int belowRaw = aboveRaw - 12;
        int above = aboveRaw;
        // The lower note wins only when it is strictly closer, so an exact tie goes to the upper
        // note. In the example, 55 is 5 away and 67 is 7 away, so 55 is returned.
        if (Math.Abs(belowRaw - targetMidi) < Math.Abs(aboveRaw - targetMidi))
        {
            above = belowRaw;
        }

        return Note.FromMidi(above);
    }
}
