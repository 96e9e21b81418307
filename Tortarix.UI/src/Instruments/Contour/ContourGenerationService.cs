using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using Tortarix.Generative;
using Tortarix.Generative.Contour;
using Tortarix.Genre.Model;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Instruments.Shared.ComposeTools;

namespace Tortarix.UI.Instruments.Contour;

/// <summary>
/// Orchestrates contour composition: reads an <see cref="IMelodicEditor"/>'s pattern and MIDI range,
/// generates notes or chords that follow the contour, and writes
/// preview notes into the pattern with <see cref="NoteProperties"/> metadata keyed by generation ID.
/// </summary>
internal sealed class ContourGenerationService
{
    /// <summary>
    /// Supplies the key and chord progression read at generation time.
    /// </summary>
    private readonly CompositionService _compositionService;
    private readonly GenreService _genreService;
    private readonly HarmonicChordStripService _chordStrip;

    public ContourGenerationService(CompositionService compositionService, GenreService genreService, HarmonicChordStripService chordStrip)
    {
        _compositionService = compositionService;
        _genreService = genreService;
        _chordStrip = chordStrip;
    }

    /// <summary>Keeps the preview notes of the given generation; they are already part of the pattern.</summary>
    public void Apply(IMelodicEditor editor, string generationId)
    {
    }

    /// <summary>Removes preview notes (matching <paramref name="generationId"/>) from the active editor's pattern.</summary>
    public void Cancel(IMelodicEditor editor, string generationId)
    {
        var pattern = editor.Pattern;
        if (pattern is null)
            return;
        RemovePreviewNotes(pattern, generationId);
    }

    /// <summary>Returns the upper bound of the editor's generation MIDI range.</summary>
    public int ComputeHighMidi(IMelodicEditor editor)
    {
        var (_, high) = editor.GenerationMidiRange;
        return high;
    }

    /// <summary>Returns the lower bound of the editor's generation MIDI range.</summary>
    public int ComputeLowMidi(IMelodicEditor editor)
    {
        var (low, _) = editor.GenerationMidiRange;
        return low;
    }

    /// <summary>
    /// Generates notes or chords following the given contour shape and mode
    /// within the editor's pattern, then writes the resulting
    /// notes into the pattern with GeneratedBy/GenerationId properties.
    /// </summary>
    /// <returns>The preview notes that were written to the pattern.</returns>
    public IReadOnlyList<NoteEvent> Generate(
        PhraseContour contour,
        ContourMode mode,
        IMelodicEditor editor,
        int lowMidi,
        int highMidi,
        string generationId,
        IReadOnlyList<NoteEvent>? lockedNotes = null)
    {
        var pattern = editor.Pattern;
        // A contour needs at least a start and an end point to define the region.
        if (pattern is null || contour.Points.Count < 2)
            return Array.Empty<NoteEvent>();

        var totalTicks = pattern.LengthTicks;
        var startTime = contour.Points[0].Time;
        var endTime = contour.Points[^1].Time;
        // Contour times are fractions of the pattern, e.g. 0.25 of 3840 ticks gives startTick 960.
        var startTick = (long)(startTime * totalTicks);
        var spanTicks = (long)((endTime - startTime) * totalTicks);
        // A zero-width or reversed region yields no notes and writes nothing.
        if (spanTicks <= 0)
            return Array.Empty<NoteEvent>();

        // Normalize contour time to 0–1 within the selected region.
        var normalized = contour.Normalized();

        // Locked notes are handed to the generator relative to the start of the selected region.
        var relativeLocked = lockedNotes is { Count: > 0 }
            ? lockedNotes.Select(n => n with { StartTick = n.StartTick - startTick }).ToList()
            : new List<NoteEvent>();

        var selectedNotes = mode == ContourMode.Chords
            ? GenerateChords(normalized, spanTicks, editor.CurrentOctave)
            : GenerateNotes(normalized, spanTicks, lowMidi, highMidi, relativeLocked);

        // Shift notes to absolute pattern positions.
        var absoluteNotes = selectedNotes
            .Select(n => n with { StartTick = n.StartTick + startTick })
            .ToList();

        AddPreviewNotes(pattern, absoluteNotes, generationId);
        return absoluteNotes;
    }

    /// <summary>
    /// Regenerates notes while preserving locked notes. Removes unlocked preview notes first,
    /// then regenerates on the remaining time (excluding locked spans).
    /// </summary>
    public IReadOnlyList<NoteEvent> Refine(
        PhraseContour contour,
        ContourMode mode,
        IMelodicEditor editor,
        int lowMidi,
        int highMidi,
        string generationId,
        IReadOnlySet<int> lockedNoteIndices)
    {
        var pattern = editor.Pattern;
        if (pattern is null)
            return Array.Empty<NoteEvent>();

        var current = pattern.Events;
        var locked = new List<NoteEvent>();
        // Collects this generation's notes whose event index is locked, before removal shifts the
        // indices.
        for (var i = 0; i < current.Count; i++)
        {
            if (!pattern.Properties.Has<string>(i, NoteProperties.GenerationId))
                continue;
            var gid = pattern.Properties.Get(i, NoteProperties.GenerationId, "");
            if (gid != generationId)
                continue;
            if (lockedNoteIndices.Contains(i))
                locked.Add(current[i]);
        }

        RemovePreviewNotes(pattern, generationId);

        // Regenerate on the full contour; locked notes will be blended in by the generator.
        return Generate(contour, mode, editor, lowMidi, highMidi, generationId, locked);
    }

    // ── Internals ──

    private static void AddPreviewNotes(Pattern pattern, IReadOnlyList<NoteEvent> notes, string generationId)
    {
        foreach (var note in notes)
        {
            pattern.AddNote(note);
            var idx = pattern.IndexOf(note);
            if (idx >= 0)
            {
                pattern.Properties.Set(idx, NoteProperties.GeneratedBy, "contour");
                pattern.Properties.Set(idx, NoteProperties.GenerationId, generationId);
            }
        }
    }

    private static Note FindNearestScaleTone(float targetMidi, Scale scale, int lowMidi, int highMidi)
    {
        // If no scale tone falls inside the range, a default Note is returned.
        var best = new Note();
        var bestDist = float.MaxValue;

        // The loop starts two octaves below lowMidi / 12 and goes up to highMidi / 12; the range
        // check still rejects any candidate outside low to high.
        for (var octave = lowMidi / 12 - 2; octave <= highMidi / 12; octave++)
        {
            foreach (var candidate in scale.NotesInRange(octave, octave))
            {
                var c = candidate.MidiNote;
                if (c < lowMidi || c > highMidi) continue;
                var dist = MathF.Abs(c - targetMidi);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = candidate;
                }
            }
        }

        // Ties keep the lower candidate because the comparison is strict and the search runs
        // upward.
        return best;
    }

    private IReadOnlyList<NoteEvent> GenerateChords(PhraseContour normalizedContour, long spanTicks, int octave)
    {
        var chords = _compositionService.Key.DiatonicChords(ChordComplexity.Triads);  // triads only
        if (chords.Length == 0)
            return Array.Empty<NoteEvent>();

        var results = new List<NoteEvent>();
        // One chord per beat, with at least one chord even when the span is shorter than a beat.
        var beatTicks = SequencerClock.TicksPerBeat;
        var beats = (int)((spanTicks + beatTicks - 1) / beatTicks);
        if (beats == 0) beats = 1;

        for (var beat = 0; beat < beats; beat++)
        {
            var beatTick = beat * beatTicks;
            var t = (float)beatTick / spanTicks;
            var sample = normalizedContour.SampleAt(t);  // 0–1
            // Map 0–1 to chord index (0 = low, N-1 = high).
            var chordIdx = (int)(System.Math.Clamp(sample, 0f, 1f) * (chords.Length - 1) + 0.5f);
            chordIdx = System.Math.Clamp(chordIdx, 0, chords.Length - 1);
            var chord = chords[chordIdx];

            var voicing = chord.Voicing(octave);
            // The first chord uses its plain voicing; later chords are voice-led instead.
            if (results.Count > 0)
                voicing = MelodyReceiverHelper.VoiceLeadChord(chord, beatTick, null, octave, OctaveNudge.None);

            // The last chord is cut so it ends at the span end, e.g. a span of 2.5 beats gives a
            // final half-beat chord.
            var duration = System.Math.Min(beatTicks, spanTicks - beatTick);

            foreach (var note in voicing)
                results.Add(new NoteEvent(note, beatTick, duration, Velocity: 0.8f));
        }
        return results;
    }

    private IReadOnlyList<NoteEvent> GenerateNotes(
        PhraseContour normalizedContour,
        long spanTicks,
        int lowMidi,
        int highMidi,
        IReadOnlyList<NoteEvent> lockedNotes)
    {
        var key = _compositionService.Key;
        var genre = _genreService.ActiveGenre ?? GenreProfile.Neutral;
        var hasLocked = lockedNotes.Count > 0;

        var pipeline = MelodyPipeline.Using(MelodyApproach.MarkovChain)
            .WithGenre(genre)
            .InKey(key)
            .Range(lowMidi, highMidi)
            .Length(spanTicks)
            .WithContour(normalizedContour);
        if (hasLocked)
            pipeline = pipeline.WithLockedNotes(lockedNotes);

        // The contour spans the editor's pattern, so it follows the section's chords in section
        // ticks, not the song's.
        var chords = _chordStrip.SectionProgression;
        if (chords is { Count: > 0 })
            pipeline = pipeline.WithChords(chords);

        var raw = pipeline.Generate(Random.Shared);

        // Trim overlapping/too-short notes but keep the contour's pitch shape.
        var notes = normalizedContour.TrimDurations(raw, spanTicks).ToList();

        // Post-process: snap endpoint notes to scale degrees within the range.
        // The contour determines the shape (rises/falls between endpoints), but
        // notes in between are resolved by idiom-weighted sampling.
        if (notes.Count >= 1)
        {
            // Maps the contour height onto the range, e.g. 0.5 between 48 and 72 gives a target of
            // 60.
            var startTargetMidi = lowMidi + normalizedContour.SampleAt(0f) * (highMidi - lowMidi);
            var note = FindNearestScaleTone(startTargetMidi, key.Scale, lowMidi, highMidi);
            notes[0] = notes[0] with { Note = note };
        }
        if (notes.Count >= 2)
        {
            var endTargetMidi = lowMidi + normalizedContour.SampleAt(1f) * (highMidi - lowMidi);
            var note = FindNearestScaleTone(endTargetMidi, key.Scale, lowMidi, highMidi);
            notes[^1] = notes[^1] with { Note = note };
        }

        return notes;
    }

    private static void RemovePreviewNotes(Pattern pattern, string generationId)
    {
        var all = pattern.Events;
        // Iterates backwards so that removing an event does not shift the indices still to be
        // visited.
        for (var i = all.Count - 1; i >= 0; i--)
        {
            if (!pattern.Properties.Has<string>(i, NoteProperties.GenerationId))
                continue;
            var gid = pattern.Properties.Get(i, NoteProperties.GenerationId, "");
            if (gid == generationId)
                pattern.RemoveNote(all[i]);
        }
    }

}
