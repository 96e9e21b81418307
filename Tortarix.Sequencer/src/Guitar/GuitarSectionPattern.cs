using System;
using System.Collections.Generic;
using System.Linq;

using Tortarix.Core;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Guitar;

namespace Tortarix.Sequencer.Guitar;

/// <summary>
///     Guitar analog of <see cref="BassTrackPattern" />: a single section of music that a
///     <see cref="SongTrack" /> places on the timeline. Holds the section's chord
///     progression, an optional strum-pattern override, and one level of fill nesting.
///     <para>
///         Strum patterns are intentionally <i>not</i> a field on this type — different
///         panels / tracks sharing a section can use different patterns at runtime.
///         Resolution order at the call site is: per-section override → track fallback,
///         applied separately for the main pattern and the fill.
///     </para>
/// </summary>
public sealed class GuitarSectionPattern : ITrackPattern
{
    public GuitarSectionPattern(string name, long lengthTicks)
    {
        Name = name;
        LengthTicks = lengthTicks;
        // The chord pattern takes the section's name and length at construction; later changes to
        // Name or LengthTicks are not passed on to it.
        Chords = new(name) { LengthTicks = lengthTicks };
    }

    private GuitarSectionPattern(string name, long lengthTicks, ChordPattern chords)
    {
        Name = name;
        LengthTicks = lengthTicks;
        Chords = chords;
    }

    public ChordPattern Chords { get; }
    public GuitarSectionPattern? Fill { get; set; }
    public int FillBar { get; set; }
    public StrumPattern? StrumPatternOverride { get; set; }

    /// <summary>
    ///     Per-bar strum-pattern overrides. Keyed by section-local bar index (0-based,
    ///     restarts at each section).
    ///     Empty by default — every bar uses <see cref="StrumPatternOverride"/> / track default.
    ///     When populated, the playback pipeline resolves bar-by-bar: the bar's step containing
    ///     position T uses the override if one exists, else the fallback pattern.
    /// </summary>
    public SortedDictionary<int, StrumPattern> PerBarStrumOverrides { get; } = new();

    public string Name { get; set; }
    public long LengthTicks { get; set; }

    public ITrackPattern Clone()
    {
        // Chords are re-added into a fresh pattern so that edits to the clone's progression leave
        // the source untouched.
        var chordsClone = new ChordPattern(Chords.Name) { LengthTicks = Chords.LengthTicks };
        foreach (var chord in Chords.Events)
            chordsClone.AddChord(chord);

        // StrumPatternOverride is shared by reference, while per-bar overrides are deep-copied
        // below, so editing the clone's main override steps also changes the source.
        var clone = new GuitarSectionPattern(Name, LengthTicks, chordsClone)
        {
            StrumPatternOverride = StrumPatternOverride,
            FillBar = FillBar,
            Fill = Fill == null ? null : (GuitarSectionPattern)Fill.Clone()
        };

        foreach (var (bar, pattern) in PerBarStrumOverrides)
            clone.PerBarStrumOverrides[bar] = ClonePattern(pattern);

        return clone;
    }

    /// <summary>
    ///     Copies a <see cref="StrumPattern"/> together with its step array, so edits to the
    ///     copy's steps don't affect the source.
    /// </summary>
    private static StrumPattern ClonePattern(StrumPattern source)
    {
        var stepsCopy = new StrumStep[source.StepCount];
        // Assumes Steps is non-null; a pattern whose Steps was set to null throws here.
        Array.Copy(source.Steps!, stepsCopy, stepsCopy.Length);
        return new(source.Name, stepsCopy) { Description = source.Description };
    }

    /// <summary>
    ///     Builds the section's MIDI events by walking bars of the section's clock and
    ///     consulting per-bar strum overrides at each step. Bars without an override use the
    ///     provided <paramref name="strum"/> as the fallback. Bar count = ceil(section length /
    ///     <see cref="SequencerClock.TicksPerBar"/>).
    /// </summary>
    /// <param name="strum">
    ///     Fallback strum pattern used by every bar that has no <see cref="PerBarStrumOverrides"/>
    ///     entry.
    /// </param>
    /// <param name="style">Voicing style for chord-strum notes.</param>
    /// <param name="strumFanOutTicks">Per-string stagger interval (e.g. 6 ticks @ 480 PPQ).</param>
    /// <param name="sectionVolume">Velocity multiplier (e.g. 0.7 for fills).</param>
    /// <param name="octaveOffset">Vertical shift in octaves (may be negative).</param>
    public IReadOnlyList<MidiEvent> BuildMidiEvents(
        StrumPattern strum,
        VoicingStyle style,
        int strumFanOutTicks,
        float sectionVolume = 1f,
        int octaveOffset = 0)
    {
        var chords = Chords.EventsOrdered().ToList();
        if (chords.Count == 0)
            return Array.Empty<MidiEvent>();

        var events = new List<MidiEvent>();
        // Step grid is fixed at 120 ticks (a 16th at 480 PPQ) regardless of the pattern's own
        // StepCount.
        var stepTicks = 120L; // 16th note.
        var octaveShift = octaveOffset * 12;
        var sectionEnd = LengthTicks;
        // A partial last step still counts; e.g. 1900 ticks gives ceil(15.83) = 16 steps.
        var totalSteps = (int)Math.Ceiling((double)sectionEnd / stepTicks);

        // Per-bar clock geometry. A bar holds (TicksPerBar / stepTicks) grid cells. We resolve
        // the active strum pattern up front per bar so the inner loop is just array lookups.
        var stepsPerBar = (int)(SequencerClock.TicksPerBar / stepTicks);
        // At least one bar even for a zero-length section, so bar lookups always have a slot.
        var totalBars = Math.Max(1, (int)Math.Ceiling((double)sectionEnd / SequencerClock.TicksPerBar));
        var strumByBar = new StrumPattern[totalBars];

        StrumStep StepAt(int globalStepIdx)
        {
            // Clamped to the last bar because a trailing partial bar still rounds into the bar
            // array.
            var barIdx = Math.Min(globalStepIdx / stepsPerBar, totalBars - 1);
            var barPattern = strumByBar[barIdx];
            var cell = globalStepIdx % stepsPerBar;
            // Patterns shorter than a bar repeat within it; e.g. an 8-step pattern plays cells 0–7
            // twice per 16-cell bar.
            return barPattern.Steps![cell % barPattern.StepCount];
        }

        // Resolved once per bar so the step loop and look-ahead both see the same pattern per bar.
        for (var bar = 0; bar < totalBars; bar++)
            strumByBar[bar] = PerBarStrumOverrides.TryGetValue(bar, out var ov) ? ov : strum;

        // Debug dump: each bar's resolved strum pattern with its hit count, then the active
        // steps of every per-bar override.
        if (PerBarStrumOverrides.Count > 0)
        {
            var outer = new System.Text.StringBuilder();
            for (var bar = 0; bar < totalBars; bar++)
            {
                var p = strumByBar[bar];
                var steps = 0;
                foreach (var s in p.Steps!)
                    if (s.Direction != StrumDirection.None)
                        steps++;
                outer.Append($"bar{bar}={p.Name}({steps}hits) ");
            }

            Logger.Debug($"[guitar] BuildMidiEvents {Name} resolved: {outer}");

            foreach (var (bar, p) in PerBarStrumOverrides)
            {
                var stepDump = new System.Text.StringBuilder();
                for (var step = 0; step < p.Steps!.Length; step++)
                {
                    var s = p.Steps[step];
                    if (s.Direction == StrumDirection.None)
                        continue;
                    var dir = s.Direction == StrumDirection.Down ? "D" : s.Direction == StrumDirection.Up ? "U" : "_";
                    stepDump.Append($"[{step}:{dir}/{s.Technique}/{s.Sustain}/v{s.Velocity:0.00}] ");
                }

                Logger.Debug($"[guitar]   bar{bar} steps: {stepDump}");
            }
        }

        for (var stepIdx = 0; stepIdx < totalSteps; stepIdx++)
        {
            var stepTick = stepIdx * stepTicks;
            if (stepTick >= sectionEnd)
                break;

            // Resolve the strum pattern for the bar this step lands in. `bar` = which clock bar
            // (0-based within the section); `idx` = which grid cell within that pattern, looping
            // mod StepCount so short patterns tile across the bar.
            var bar = Math.Min(stepIdx / stepsPerBar, totalBars - 1);
            var pattern = strumByBar[bar];
            var idx = stepIdx % stepsPerBar;
            var step = pattern.Steps![idx % pattern.StepCount];

            if (step.Direction == StrumDirection.None)
                continue;

            var chordAtStep = FindChordAt(chords, stepTick);
            if (chordAtStep is null)
                continue;

            // Steps whose sustain holds past the next step ring until the chord changes;
            // all others ring until the next step with a hit.
            long noteEndTick;
            // Held notes ring to the chord's end, clipped to the section end, instead of to the
            // next hit.
            if (TechniqueResolver.HoldsPastNextStep(step.Sustain))
            {
                var owningChord = chordAtStep.Value;
                noteEndTick = Math.Min(owningChord.EndTick, sectionEnd);
            }
            else
            {
                // Scan forward to next step with a hit. Stops at next firing step or section end.
                noteEndTick = sectionEnd;
                // Look-ahead crosses bar boundaries through StepAt, so a hit in the next bar's
                // pattern ends this note.
                for (var j = stepIdx + 1; j < totalSteps; j++)
                {
                    var nextStep = StepAt(j);
                    if (nextStep.Direction == StrumDirection.None)
                        continue;
                    // With no later hit, the note keeps sectionEnd as its end.
                    noteEndTick = j * stepTicks;
                    break;
                }
            }

            // Per-string stagger scaled by the step's strum speed.
            var fanOut = ScaleFanOut((float)step.StrumSpeed, strumFanOutTicks);

            // Short, damped techniques are clipped to at most half a step.
            bool clipToHalfStep = step.Technique is GuitarBassArticulation.PalmMute
                or GuitarBassArticulation.Muted
                or GuitarBassArticulation.Staccato;
            var articulation = TechniqueResolver.Resolve(step.Technique);

            var chord = chordAtStep.Value;
            if (chord.IsSingleNote)
            {
                // Monophonic lead — one note per step at the chord's root, voiced at octave 3
                // (octave offset still applies).
                var chordRoot = new Note(chord.Chord.Root, 3);
                var midi = Math.Clamp(chordRoot.MidiNote + octaveShift, 0, 127);
                var velocity = Math.Clamp(step.Velocity * sectionVolume, 0.01f, 1f);
                // Ends are one tick short of the next hit so the following NoteOn isn't
                // overlapped.
                var endTick = clipToHalfStep
                    ? Math.Min(stepTick + stepTicks / 2L, noteEndTick - 1L)
                    : noteEndTick - 1L;
                events.Add(new MidiEvent.Note(stepTick, midi, velocity, endTick - stepTick, articulation));
                continue;
            }

            // Chord branch: one note per active string of the resolved voicing, fanned out by
            // the stagger interval. Upstrokes walk the strings in reverse order.
            var rawStringNotes = Resolver.Resolve(chord.Chord, style);
            var stringNotes = GetActiveStrings(rawStringNotes, step.StringMask);
            if (stringNotes.Count == 0)
                continue;
            if (step.Direction == StrumDirection.Up)
                stringNotes.Reverse();

            // Each later string is slightly softer; the whole hit is scaled down by the
            // square root of the string count so full chords don't get louder than picks.
            var velocityScale = 1f / MathF.Sqrt(stringNotes.Count);

            for (var i = 0; i < stringNotes.Count; i++)
            {
                long fanOutTick = stepTick + i * fanOut;
                // Strings whose staggered start would fall at or past the section end are dropped
                // rather than spilled into the next section.
                if (fanOutTick >= sectionEnd)
                    break;

                // Each later string loses 0.03 before scaling; the clamp runs before
                // sectionVolume, so the result can fall below 0.01.
                var stringVel = Math.Clamp((step.Velocity - i * 0.03f) * velocityScale, 0.01f, 1f) * sectionVolume;
                long effectiveEnd = clipToHalfStep
                    ? Math.Min(fanOutTick + stepTicks / 2L, noteEndTick - 1L)
                    : Math.Min(noteEndTick - 1L + (i * fanOut), sectionEnd - 1);

                int noteVal = stringNotes[i] + octaveShift;
                noteVal = Math.Clamp(noteVal, 0, 127);

                events.Add(new MidiEvent.Note(
                    fanOutTick, noteVal, stringVel,
                    effectiveEnd - fanOutTick, articulation));
            }
        }

        // Sorting first makes the same-pitch search below find the next onset in time order.
        events.Sort((a, b) => a.Tick.CompareTo(b.Tick));

        // END-CLIP: clip each note so it ends strictly before the next note at the same pitch
        // starts, so the synthesizer sees NoteOff → NoteOn in proper order. Only Note events
        // participate.
        for (var i = 0; i < events.Count; i++)
        {
            if (events[i] is not MidiEvent.Note curr) continue;
            for (var j = i + 1; j < events.Count; j++)
            {
                if (events[j] is not MidiEvent.Note next) continue;
                if (next.MidiNote != curr.MidiNote) continue;
                // Only the nearest later same-pitch note is checked; if it starts after this note
                // ends, nothing is clipped.
                if (curr.EndTick < next.Tick) break;
                // -1 so NoteOff lands strictly before NoteOn at the same integer tick.
                events[i] = curr with { DurationTicks = Math.Max(1, next.Tick - 1 - curr.Tick) };
                break;
            }
        }

        return events;
    }

    /// <summary>
    ///     Walks this section's resolved strum steps without performing any synthesis.
    ///     Yields each non-empty step's <c>(localTickRelativeToSection, StrumStep)</c> in
    ///     chronological order. Bar-aware: consults <see cref="PerBarStrumOverrides"/> per
    ///     step, falling back to <paramref name="defaultStrum"/> for bars without an entry.
    /// </summary>
    public IEnumerable<(long LocalTick, StrumStep Step)> EnumerateResolvedSteps(StrumPattern defaultStrum)
    {
        // Must match the 120-tick grid and bar logic of BuildMidiEvents so the yielded steps line
        // up with the generated notes.
        var stepTicks = 120L;
        var sectionEnd = LengthTicks;
        var totalSteps = (int)Math.Ceiling((double)sectionEnd / stepTicks);

        var stepsPerBar = (int)(SequencerClock.TicksPerBar / stepTicks);
        var totalBars = Math.Max(1, (int)Math.Ceiling((double)sectionEnd / SequencerClock.TicksPerBar));

        for (var stepIdx = 0; stepIdx < totalSteps; stepIdx++)
        {
            var tick = stepIdx * stepTicks;
            if (tick >= sectionEnd)
                break;

            var bar = Math.Min(stepIdx / stepsPerBar, totalBars - 1);
            var pattern = PerBarStrumOverrides.TryGetValue(bar, out var ov) ? ov : defaultStrum;
            // Same cell indexing as BuildMidiEvents: cell within the bar, wrapped by the pattern's
            // step count.
            var step = pattern.Steps![stepIdx % stepsPerBar % pattern.StepCount];

            if (step.Direction == StrumDirection.None)
                continue;

            yield return (tick, step);
        }
    }

    // ------------------------------------------------------------------
    // Private helpers
    // ------------------------------------------------------------------

    private static readonly VoicingResolver Resolver = new();

    private static ChordEvent? FindChordAt(
        List<ChordEvent> ordered, long tick)
    {
        // Return the latest chord that spans the step tick.
        for (var i = ordered.Count - 1; i >= 0; i--)
        {
            var c = ordered[i];
            if (c.StartTick <= tick && c.EndTick > tick)
                return c;
        }

        return null;
    }

    private static List<int> GetActiveStrings(GuitarVoicing voicing, byte stringMask)
    {
        var result = new List<int>(6);
        for (var i = 0; i < voicing.StringNotes.Length; i++)
        {
            // Bit i selects string index i of the voicing; bits 6 and 7 are never read.
            var bit = (byte)(1 << i);
            if ((stringMask & bit) == 0) continue;
            // Negative entries are strings the voicing leaves unplayed, so they are skipped even
            // when the mask selects them.
            if (voicing.StringNotes[i] < 0) continue;
            result.Add(voicing.StringNotes[i]);
        }

        return result;
    }

    private static int ScaleFanOut(float strumSpeed, int baseFanOutTicks)
    {
        // Maps the step's strum speed onto a multiplier of the base stagger:
        // 0 = all strings at once (chord-like), up to 2× the base spread (arpeggio-like).
        float fanSpeed = Math.Clamp(strumSpeed * 2f, 0f, 2f);
        // Truncates toward zero; e.g. base 6 at speed 0.3 gives (int)3.6 = 3 ticks.
        return (int)(baseFanOutTicks * fanSpeed);
    }
}
