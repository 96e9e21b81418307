/*
 * A drum step grid with one row per voice and one column per step. Per-cell settings live in
 * parallel two-dimensional arrays indexed [voice, step], all allocated once at construction, so
 * the voices and step count of an instance never change. ToHits walks the grid in 120-tick steps
 * and turns each enabled cell into a DrumHit that carries a note event and its unapplied playback
 * settings; ToNoteEvents keeps only the notes. Clone copies every cell, and MergeFrom and
 * RebuildWithVoices build new grids whose rows are matched by voice role. Fill and the accents
 * hold further nested patterns.
 */
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;

namespace Tortarix.Sequencer.Drums;

public sealed class DrumPattern : ITrackPattern
{
    /// <summary>
    /// The constructor writes this value into every cell.
    /// </summary>
    private const float DefaultVelocity = 0.8f;
    /// <summary>
    /// At the default 16 steps, GridTicks is 16 × 120 = 1920.
    /// </summary>
    private const long TicksPerStep = 120L;

    /// <summary>Probability 100 = always play.</summary>
    public const byte AlwaysProbability = 100;
    /// <summary>
    /// Every cell starts at this ratchet value; MaxRatchet is not enforced anywhere in this class.
    /// </summary>
    public const byte NoRatchet = 1;
    public const byte MaxRatchet = 8;

    /// <summary>
    /// Steps, MicroTiming, Conditions and StepSounds keep their array defaults (false, 0, default
    /// struct, null). When map is null, the General MIDI map is used.
    /// </summary>
    public DrumPattern(DrumVoice[] voices, int stepCount = 16, DrumMap? map = null)
    {
        Voices = voices;
        StepCount = stepCount;
        Map = map ?? DrumMap.GM;
        Steps = new bool[voices.Length, stepCount];
        Velocities = new float[voices.Length, stepCount];
        Probability = new byte[voices.Length, stepCount];
        MicroTiming = new sbyte[voices.Length, stepCount];
        Ratchet = new byte[voices.Length, stepCount];
        Conditions = new DrumStepCondition[voices.Length, stepCount];
        StepSounds = new DrumStepSound?[voices.Length, stepCount];
        // LengthTicks starts equal to the grid length but can be set independently afterwards.
        LengthTicks = GridTicks;
        for (int v = 0; v < voices.Length; v++)
        {
            for (int s = 0; s < stepCount; s++)
            {
                Velocities[v, s] = DefaultVelocity;
                Probability[v, s] = AlwaysProbability;
                Ratchet[v, s] = NoRatchet;
            }
        }
    }

    /// <summary>Pattern name (shown on drum step labels).</summary>
    public string Name { get; set; } = "Drum Pattern";

    /// <summary>Authored accent patterns, each played every N bars.</summary>
    public List<DrumAccentPattern> Accents { get; } = [];

    /// <summary>Optional FILL pattern.</summary>
    public DrumPattern? Fill { get; set; }
    /// <summary>Bar on which the FILL plays.</summary>
    public int FillBar { get; set; }

    public int StepCount { get; }
    public bool[,] Steps { get; }
    public float[,] Velocities { get; }
    public byte[,] Probability { get; }
    public sbyte[,] MicroTiming { get; }
    public byte[,] Ratchet { get; }
    public DrumStepCondition[,] Conditions { get; }
    public DrumStepSound?[,] StepSounds { get; }
    public long GridTicks => StepCount * TicksPerStep;
    public DrumVoice[] Voices { get; }
    public DrumMap Map { get; set; }
    public long LengthTicks { get; set; }
    /// <summary>Preview-only pattern override.</summary>
    public DrumPattern? PreviewOverride { get; set; }
    /// <summary>
    /// Seed is carried over by Clone, MergeFrom and RebuildWithVoices.
    /// </summary>
    public int Seed { get; set; }

    /// <summary>Copy of every step field (steps, velocities, probability, micro-timing,
    /// ratchets, conditions, step sounds) plus the fill and the accents.</summary>
    public ITrackPattern Clone()
    {
        // The constructor fills in the default cell values, and the loop below then overwrites all
        // of them. The Voices array is copied, but the DrumVoice records inside it are shared.
        var copy = new DrumPattern((DrumVoice[])Voices.Clone(), StepCount, Map)
        {
            Name = Name, LengthTicks = LengthTicks, FillBar = FillBar, Seed = Seed
        };
        for (int v = 0; v < Voices.Length; v++)
        {
            for (int s = 0; s < StepCount; s++)
            {
                copy.Steps[v, s] = Steps[v, s];
                copy.Velocities[v, s] = Velocities[v, s];
                copy.Probability[v, s] = Probability[v, s];
                copy.MicroTiming[v, s] = MicroTiming[v, s];
                copy.Ratchet[v, s] = Ratchet[v, s];
                copy.Conditions[v, s] = Conditions[v, s];
                // Step sounds are mutable objects, so each one is cloned. The other arrays hold
                // value types and copy directly.
                copy.StepSounds[v, s] = StepSounds[v, s]?.Clone();
            }
        }
        // The fill is cloned recursively, including its own fill and accents.
        copy.Fill = Fill is null ? null : (DrumPattern)Fill.Clone();
        foreach (var a in Accents) copy.Accents.Add(a.Clone());
        return copy;
    }

    /// <summary>Every step off.</summary>
    public void ClearSteps()
    {
        for (int v = 0; v < Voices.Length; v++)
        {
            for (int s = 0; s < StepCount; s++)
            {
                // Only the on/off flags are cleared. Velocity, probability, ratchet and the other
                // settings stay, so turning a step back on restores them.
                Steps[v, s] = false;
            }
        }
    }

    /// <summary>
    /// Six voices, each using its General MIDI note, on the default 16-step grid.
    /// </summary>
    public static DrumPattern DefaultKit(string name = "Drum Pattern")
    {
        var map = DrumMap.GM;
        var voices = new[]
        {
            new DrumVoice(DrumVoiceRole.Kick, map.NoteFor(DrumVoiceRole.Kick)),
            new DrumVoice(DrumVoiceRole.Snare, map.NoteFor(DrumVoiceRole.Snare)),
            new DrumVoice(DrumVoiceRole.HiHatClosed, map.NoteFor(DrumVoiceRole.HiHatClosed)),
            new DrumVoice(DrumVoiceRole.HiHatOpen, map.NoteFor(DrumVoiceRole.HiHatOpen)),
            new DrumVoice(DrumVoiceRole.Crash, map.NoteFor(DrumVoiceRole.Crash)),
            new DrumVoice(DrumVoiceRole.Ride, map.NoteFor(DrumVoiceRole.Ride)),
        };
        return new DrumPattern(voices) { Name = name };
    }

    /// <summary>
    /// Returns a pattern containing the union of this pattern's voices and
    /// <paramref name="source"/>'s voices, sized to the source's step count.
    /// Source hits are copied in by role; rows the source doesn't have stay empty.
    /// </summary>
    public DrumPattern MergeFrom(DrumPattern source)
    {
        // This pattern's voices keep their order, and source roles not already present are
        // appended. If a role appears twice in the source, only its first voice is added.
        var union = new List<DrumVoice>(Voices);
        foreach (var sv in source.Voices)
        {
            if (!union.Any(v => v.Role == sv.Role))
            {
                union.Add(sv);
            }
        }

        // The grid takes the source's step count, and none of this pattern's own cells are copied.
        // Rows for roles the source lacks therefore stay empty. Fill is shared by reference, not
        // cloned.
        var merged = new DrumPattern(union.ToArray(), source.StepCount, Map)
        {
            Name = Name,
            LengthTicks = LengthTicks,
            Fill = Fill,
            FillBar = FillBar,
            Seed = Seed,
        };
        foreach (var a in Accents) merged.Accents.Add(a.Clone());

        for (int sv = 0; sv < source.Voices.Length; sv++)
        {
            var role = source.Voices[sv].Role;
            // If the source has two rows with the same role, both map to the same merged row, and
            // the later one overwrites the earlier.
            int dv = Array.FindIndex(merged.Voices, v => v.Role == role);
            if (dv < 0)
            {
                continue;
            }

            for (int s = 0; s < source.StepCount; s++)
            {
                merged.Steps[dv, s] = source.Steps[sv, s];
                merged.Velocities[dv, s] = source.Velocities[sv, s];
                merged.Probability[dv, s] = source.Probability[sv, s];
                merged.MicroTiming[dv, s] = source.MicroTiming[sv, s];
                merged.Ratchet[dv, s] = source.Ratchet[sv, s];
                merged.Conditions[dv, s] = source.Conditions[sv, s];
                merged.StepSounds[dv, s] = source.StepSounds[sv, s]?.Clone();
            }
        }

        return merged;
    }

    /// <summary>
    /// Returns a pattern laid out for <paramref name="newVoices"/>, carrying every
    /// hit this pattern has for a role still present; hits for roles that were
    /// removed are dropped, and new roles start empty. Voices are matched by role,
    /// not by MIDI note. The fill and the accents are rebuilt the same way.
    /// </summary>
    public DrumPattern RebuildWithVoices(DrumVoice[] newVoices)
    {
        // The step count is kept, so cells copy one-to-one by step index.
        var rebuilt = new DrumPattern(newVoices, StepCount, Map)
        {
            Name = Name,
            LengthTicks = LengthTicks,
            FillBar = FillBar,
            Seed = Seed,
        };
        for (int nv = 0; nv < newVoices.Length; nv++)
        {
            // Each new voice takes the cells of the first old voice with the same role, whatever
            // its MIDI note.
            int ov = Array.FindIndex(Voices, v => v.Role == newVoices[nv].Role);
            if (ov < 0)
            {
                continue;
            }

            for (int s = 0; s < StepCount; s++)
            {
                rebuilt.Steps[nv, s] = Steps[ov, s];
                rebuilt.Velocities[nv, s] = Velocities[ov, s];
                rebuilt.Probability[nv, s] = Probability[ov, s];
                rebuilt.MicroTiming[nv, s] = MicroTiming[ov, s];
                rebuilt.Ratchet[nv, s] = Ratchet[ov, s];
                rebuilt.Conditions[nv, s] = Conditions[ov, s];
                rebuilt.StepSounds[nv, s] = StepSounds[ov, s]?.Clone();
            }
        }

        // The fill is rebuilt for the same voice layout; a null fill stays null.
        rebuilt.Fill = Fill?.RebuildWithVoices(newVoices);
        foreach (var accent in Accents)
        {
            // Each accent is recreated around its rebuilt pattern, carrying over only Name and
            // PlayEveryNBars.
            rebuilt.Accents.Add(new DrumAccentPattern(accent.Pattern.RebuildWithVoices(newVoices))
                {
                    Name = accent.Name,
                    PlayEveryNBars = accent.PlayEveryNBars,
                });
        }

        return rebuilt;
    }

    /// <summary>
    /// Plain playback view: notes only, without probability or conditions.
    /// </summary>
    public IEnumerable<NoteEvent> ToNoteEvents()
    {
        foreach (var h in ToHits())
        {
            yield return h.Note;
        }
    }

    /// <summary>All <i>step × voice</i> hits.</summary>
    public IEnumerable<DrumHit> ToHits()
    {
        long stepTicks = TicksPerStep;
        // Each hit lasts 90% of a step, (long)(120 × 0.9) = 108 ticks, leaving a 12-tick gap
        // before the next step.
        long durationTicks = (long)(stepTicks * 0.9);
        for (int v = 0; v < Voices.Length; v++)
        {
            // The pitch depends only on the voice, so it is computed once per row.
            var note = Theory.Core.Note.FromMidi(Voices[v].MidiNote);
            for (int s = 0; s < StepCount; s++)
            {
                if (!Steps[v, s])
                {
                    continue;
                }

                // The start tick comes from the step index alone, so step 4 starts at tick 480.
                // Micro-timing, ratchet, probability and condition ride along unapplied. Hits come
                // out voice by voice, not in tick order.
                yield return new DrumHit(v, s, Probability[v, s], MicroTiming[v, s], Ratchet[v, s],
                                         Conditions[v, s], new NoteEvent(note,
                                             StartTick: s * stepTicks,
                                             DurationTicks: durationTicks,
                                             Velocity: Velocities[v, s]), StepSounds[v, s]);
            }
        }
    }
}
