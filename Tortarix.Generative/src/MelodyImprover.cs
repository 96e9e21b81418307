// MelodyImprover — after MelodyPipeline.Generate produces notes for a phrase, run this stack of
// imperative refinements that move each note toward a known-good grammar. Every repair is the
// *minimal* edit that fixes the problem — the melodic CONTOUR is preserved; only accidentals are
// corrected or stray notes are snapped to the nearest in-key / in-chord tone.
//
// Passes:
//   - FixStrayNotes — every note on a non-scale pitch class is snapped to the nearest in-scale
//       pitch (±1 st, then ±2, …, up to ±12), preferring an in-scale chord tone when one lies in
//       reach. Stepwise passing / neighbour tones are kept.
//   - ResolveEnding — the closing note (latest start; highest pitch on ties) resolves to the
//       active chord's root (or the key's tonic when no chord is active), falling back to another
//       chord tone.
//   - FollowChordContour — at each chord change whose root moves, a leap of more than 7 st
//       across the boundary that runs against the root's direction is moved by whole octaves so
//       it follows the harmony.
//
// Plus a separate operation:
//   - Variation: generates a *new* melody from a model trained on the source, dropping generated
//     notes that overlap any note in the preservation set.
//
// The repair passes only adjust MidiNote/Pitch, never the start tick or duration.

using System.Collections.Immutable;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative;

/// <summary>
/// Imperative melodic refinement stack — pure static methods that take an existing melody (and
/// the harmonic frame) and return a repaired copy.
/// </summary>
public static class MelodyImprover
{
    /// <summary>
    /// Snap every source note that lands on a non-scale pitch class to a nearby in-scale pitch.
    ///
    /// Repair rule: scan outward ±1 st, ±2 st, … up to ±12 st (upward first at each distance).
    /// An in-scale pitch that is also a tone of the chord active at the note wins; otherwise the
    /// nearest in-scale pitch is used. Stays inside <paramref name="lowMidi"/>…
    /// <paramref name="highMidi"/>; if no in-scale pitch exists in that range, the source note is
    /// kept unchanged. Stray notes that sit as stepwise passing or neighbour tones are kept.
    /// Length/timing are preserved.
    /// </summary>
    /// <param name="source">The note stream to repair.</param>
    /// <param name="key">The root + scale — the repair pool.</param>
    /// <param name="chords">The <see cref="HarmonicSlot"/>s — used only to prefer chord tones.
    /// Optional.</param>
    /// <param name="lowMidi">The melody window's lowest MIDI note.</param>
    /// <param name="highMidi">The melody window's highest MIDI note.</param>
    public static IReadOnlyList<NoteEvent> FixStrayNotes(
        IReadOnlyList<NoteEvent> source,
        MusicalKey key,
        IReadOnlyList<HarmonicSlot> chords,
        int lowMidi,
        int highMidi)
    {
        // An empty input yields a fresh empty array rather than the caller's list, so callers
        // never get their own instance back here.
        if (source.Count == 0) return Array.Empty<NoteEvent>();
        Scale scale = key.Scale;
        bool hasChords = chords is { Count: > 0 };
        // OrderBy is a stable sort, so notes sharing a start tick keep their input order. The
        // stored Index puts each result back in its original slot, so output order always matches
        // input order.
        List<IndexedNote> ordered = source.Select((note, index) => new IndexedNote(note, index))
            .OrderBy(x => x.Note.StartTick).ToList();
        NoteEvent[] result = new NoteEvent[source.Count];
        for (int i = 0; i < ordered.Count; i++)
        {
            NoteEvent note = ordered[i].Note;
            // Only the pitch class is tested here, so an in-scale note in any octave passes
            // through unchanged.
            if (scale.Contains(note.Note.Pitch))
            {
                result[ordered[i].Index] = note;
                continue;
            }
            // Passing/neighbour-tone exemption: a stray pitch positioned as a stepwise-motion
            // approach between two neighbours is preserved, not snapped.
            if (IsPassingOrNeighborTone(scale, ordered, i))
            {
                result[ordered[i].Index] = note;
                continue;
            }
            // hasChords is computed once above so the chord lookup is skipped entirely when no
            // slots were given.
            Note snapped = PickRepairPitch(note, scale, chords, hasChords, lowMidi, highMidi);
            result[ordered[i].Index] = note with { Note = snapped };
        }
        return result;
    }

    /// <summary>True when the stray note is positioned as a stepwise passing or neighbour tone:
    /// there is a note starting strictly before it and one starting strictly after it, and the
    /// three form a stepwise context in the scale. A stray without a neighbour on both sides gets
    /// the nearest-in-scale snap.</summary>
    private static bool IsPassingOrNeighborTone(Scale scale, IReadOnlyList<IndexedNote> ordered, int i)
    {
        long strayTick = ordered[i].Note.StartTick;
        NoteEvent? before = null;
        // Neighbours must start strictly earlier or later, so notes struck at the same tick as the
        // stray (a dyad or chord) never count as its context.
        for (int p = i - 1; p >= 0; p--) if (ordered[p].Note.StartTick < strayTick) { before = ordered[p].Note; break; }
        if (before is null) return false;
        NoteEvent? after = null;
        for (int s = i + 1; s < ordered.Count; s++) if (ordered[s].Note.StartTick > strayTick) { after = ordered[s].Note; break; }
        if (after is null) return false;
        return Grading.FigureDetector.IsStepwiseContext(
            scale, before.Value.MidiNote, before.Value.Note.Pitch, ordered[i].Note.MidiNote,
            after.Value.MidiNote, after.Value.Note.Pitch);
    }

    /// <summary>
    /// Generates a new melody from a model trained on <paramref name="source"/>, in
    /// <paramref name="key"/> and inside <paramref name="lowMidi"/>…<paramref name="highMidi"/>,
    /// <paramref name="lengthTicks"/> long. Generated notes that overlap any note in
    /// <paramref name="preserve"/> are dropped, leaving those time spans free.
    /// </summary>
    public static IReadOnlyList<NoteEvent> Variation(
        IReadOnlyList<NoteEvent> source,
        IReadOnlyList<NoteEvent> preserve,
        MusicalKey key,
        int lowMidi,
        int highMidi,
        long lengthTicks,
        Random random)
    {
        if (source.Count == 0 || lengthTicks <= 0) return Array.Empty<NoteEvent>();
        // The generator is configured by the chained builder calls, so key, range and length all
        // come from this method's arguments.
        IReadOnlyList<NoteEvent> generated = MelodyPipeline.TrainedOn(source, 2)
            .InKey(key).Range(lowMidi, highMidi).Length(lengthTicks).Generate(random);
        // With nothing to preserve, the generated list is returned as is, with no filtering pass.
        if (preserve.Count == 0) return generated;
        // This is a half-open interval overlap test. A generated note 0–480 against a preserved
        // note 480–960 shares no tick and is kept. The cost is generated × preserved comparisons.
        return generated
            .Where(g => !preserve.Any(p => g.StartTick < p.EndTick && g.EndTick > p.StartTick))
            .ToList();
    }

    /// <summary>Minimal repair: scans outward from <paramref name="note"/>'s pitch and returns the
    /// first in-scale chord tone found; failing that, the nearest in-scale pitch. The returned
    /// note stays inside <paramref name="lowMidi"/>…<paramref name="highMidi"/>; if no in-scale
    /// pitch exists in that band, returns the source unchanged.</summary>
    private static Note PickRepairPitch(
        NoteEvent note, Scale scale, IReadOnlyList<HarmonicSlot> chords, bool hasChords,
        int lowMidi, int highMidi)
    {
        // The ring starts at 1 because the note's own pitch is off-scale by the time this runs.
        int octaveBase = note.MidiNote;
        Chord? chord = hasChords ? HarmonicSlot.ActiveChordAt(chords, note.StartTick) : null;
        ImmutableArray<PitchClass>? chordPcs = chord?.PitchClasses();
        int? firstInScale = null;
        // Ring of ±1, ±2, …, ±12 — nearest first, upward before downward. A chord tone wins
        // against the first-in-scale fallback.
        for (int ring = 1; ring <= 12; ring++)
        {
            // Upward is tried before downward at each distance, so an in-scale tie at +d and -d
            // resolves upward.
            foreach (int candidate in new[] { octaveBase + ring, octaveBase - ring })
            {
                if (candidate < lowMidi || candidate > highMidi) continue;
                PitchClass pc = Note.FromMidi(candidate).Pitch;
                if (!scale.Contains(pc)) continue;
                // A chord tone at any distance up to 12 beats a plain scale tone found closer. For
                // example, MIDI 61 in C major over a C chord: 62 is in scale but not a chord tone,
                // so it is only remembered; 60 is a chord tone and is returned.
                if (chordPcs is { } target && target.Contains(pc))
                    return Note.FromMidi(candidate);
                // ??= keeps the first, and therefore nearest, in-scale candidate; later rings
                // never overwrite it.
                firstInScale ??= candidate;
            }
        }
        return firstInScale is { } anyInScale ? Note.FromMidi(anyInScale) : note.Note;
    }

    /// <summary>Resolves the closing note — the note with the latest start, the highest pitch on
    /// ties — to the root of the chord active at that note (or the key's tonic when no chord is
    /// active). If the root is not reachable inside <paramref name="lowMidi"/>…
    /// <paramref name="highMidi"/>, the nearest other chord tone is used; if neither is
    /// available, the source is returned unchanged.
    ///
    /// Idempotent: a closing note already on the target is unchanged. Preserves length/timing —
    /// only adjusts MidiNote/Pitch.</summary>
    /// <param name="source">The note stream to repair.</param>
    /// <param name="key">The root + scale.</param>
    /// <param name="chords">The <see cref="HarmonicSlot"/>s — used only to choose the
    /// slot's chord tone set.</param>
    /// <param name="lowMidi">The melody window's lowest MIDI note.</param>
    /// <param name="highMidi">The melody window's highest MIDI note.</param>
    public static IReadOnlyList<NoteEvent> ResolveEnding(
        IReadOnlyList<NoteEvent> source, MusicalKey key,
        IReadOnlyList<HarmonicSlot> chords, int lowMidi, int highMidi)
    {
        if (source.Count == 0) return Array.Empty<NoteEvent>();
        // Strict comparisons mean that when two notes tie on both start and pitch, the earlier
        // index stays the closing note.
        int closeIdx = 0;
        for (int i = 1; i < source.Count; i++)
        {
            NoteEvent a = source[i];
            NoteEvent current = source[closeIdx];
            if (a.StartTick > current.StartTick
                || (a.StartTick == current.StartTick && a.MidiNote > current.MidiNote))
                closeIdx = i;
        }
        NoteEvent close = source[closeIdx];
        Chord? chord = chords is { Count: > 0 } ? HarmonicSlot.ActiveChordAt(chords, close.StartTick) : null;
        PitchClass primary = chord?.Root ?? key.Scale.Root;
        IReadOnlyList<PitchClass>? secondary = chord?.PitchClasses();
        // The comparison is by pitch class, so a closing note on the root in any octave counts as
        // already resolved.
        if (close.Note.Pitch == primary) return source;
        // The primary target is the slot's chord ROOT (strongest closing); if not in window, the
        // slot's other chord tones; if neither available, leave the source.
        Note repaired = PickResolutionPitch(close, primary, secondary, lowMidi, highMidi);
        // Returning the same list instance when nothing changed keeps the pass idempotent and lets
        // callers detect a no-op by reference.
        if (repaired.Equals(close.Note)) return source;
        NoteEvent[] result = new NoteEvent[source.Count];
        for (int i = 0; i < source.Count; i++)
            result[i] = i == closeIdx ? close with { Note = repaired } : source[i];
        return result;
    }

    /// <summary>The chord-tone repair: ring-scan outward from the note by ±1 st up to ±12 st,
    /// returning the first pitch on the primary pitch class; if none is in window, fall back to
    /// the first secondary match found. Returns the original note when no candidate is in
    /// window.</summary>
    private static Note PickResolutionPitch(
        NoteEvent note, PitchClass primary, IReadOnlyList<PitchClass>? secondary,
        int lowMidi, int highMidi)
    {
        int octaveBase = note.MidiNote;
        int? firstMatch = null;
        const int maxRing = 12;                             // ±1 octave is enough for any practical register
        // Ring 0 is included here, unlike PickRepairPitch, so the note's own pitch can serve as
        // the secondary fallback when it is already a chord tone.
        for (int ring = 0; ring <= maxRing; ring++)
        {
            foreach (int candidate in ring == 0 ? [octaveBase] : new[] { octaveBase + ring, octaveBase - ring })
            {
                if (candidate < lowMidi || candidate > highMidi) continue;
                PitchClass pc = Note.FromMidi(candidate).Pitch;
                if (pc == primary) return Note.FromMidi(candidate);
                // The secondary list is scanned only until the first match. Because rings grow
                // outward, that match is the nearest chord tone, upward first on ties. A primary
                // hit found later still wins.
                if (secondary is not null && firstMatch is null)
                {
                    for (int k = 0; k < secondary.Count; k++)
                        if (secondary[k] == pc) { firstMatch = candidate; break; }
                }
            }
        }
        return firstMatch is { } m ? Note.FromMidi(m) : note.Note;
    }

    /// <summary>
    /// Moves the first note at or after each root-changing chord boundary by whole octaves when it
    /// leaps more than 7 semitones from the preceding note against the root's direction. Timing is
    /// untouched; the input list is returned when nothing moved.
    /// </summary>
    public static IReadOnlyList<NoteEvent> FollowChordContour(
        IReadOnlyList<NoteEvent> source,
        MusicalKey key,
        IReadOnlyList<HarmonicSlot> chords,
        int lowMidi,
        int highMidi)
    {
        if (source.Count == 0) return Array.Empty<NoteEvent>();
        // Fewer than two slots means there is no chord boundary to examine.
        if (chords.Count < 2) return source;
        List<IndexedNote> ordered = source.Select((note, index) => new IndexedNote(note, index))
            .OrderBy(x => x.Note.StartTick).ToList();
        NoteEvent[] result = new NoteEvent[source.Count];
        // The result starts as a copy of every note in its original position; only repaired notes
        // are overwritten.
        for (int i = 0; i < ordered.Count; i++) result[ordered[i].Index] = ordered[i].Note;
        bool repaired = false;
        for (int s = 1; s < chords.Count; s++)
        {
            int direction = SignedPcDistance(chords[s - 1].Chord.Root, chords[s].Chord.Root);
            // No root motion, or the tritone tie, gives no direction to follow, so the boundary is
            // skipped.
            if (direction == 0) continue;
            long boundary = chords[s].StartTick;
            int? priorIdx = null, nextIdx = null;
            for (int k = 0; k < ordered.Count; k++)
            {
                // This relies on ordered being sorted by start: the last note before the boundary
                // and the first at or after it are adjacent entries.
                if (ordered[k].Note.StartTick < boundary) priorIdx = k;
                else { nextIdx = k; break; }
            }
            if (priorIdx is null || nextIdx is null) continue;
            NoteEvent a = ordered[priorIdx.Value].Note;
            IndexedNote nextIndexed = ordered[nextIdx.Value];
            NoteEvent b = nextIndexed.Note;
            int delta = b.MidiNote - a.MidiNote;
            // Only repair an out-of-window leap that also goes the wrong way.
            if (Math.Abs(delta) <= 7 || Math.Sign(delta) == Math.Sign(direction)) continue;
            int step = Math.Sign(direction);
            int? landing = null;
            // The landing tries up to 4 octaves in the root's direction. For example, a=72 and
            // b=60 with roots C→D (step +1): 72 is rejected because it equals a and does not move
            // upward; 84 is taken if it lies inside the window.
            for (int m = 1; m <= 4; m++)
            {
                int candidate = b.MidiNote + step * m * 12;
                if (candidate < lowMidi || candidate > highMidi) continue;
                if (Math.Sign(candidate - a.MidiNote) != step) continue;
                landing = candidate;
                break;
            }
            if (landing is { } newMidi)
            {
                NoteEvent fixedNote = b with { Note = Note.FromMidi(newMidi) };
                result[nextIndexed.Index] = fixedNote;
                // Writing the moved note back into ordered means a later boundary measures its
                // leap from the repaired pitch. Start ticks are unchanged, so the sort order still
                // holds.
                ordered[nextIdx.Value] = new IndexedNote(fixedNote, nextIndexed.Index);
                repaired = true;
            }
        }
        // The input instance is returned when no boundary needed repair, matching ResolveEnding's
        // no-op behaviour.
        return repaired ? result : source;
    }

    // Signed forward distance in pitch classes, folded to the shortest way round the circle
    // (|result| ≤ 5); returns 0 for the wrap tie at 6, where up and down are equally short.
    private static int SignedPcDistance(PitchClass from, PitchClass to)
    {
        // Adding 12 keeps the dividend non-negative for pitch-class values 0–11. For example,
        // C(0)→A(9) gives forward 9, which folds to -3 (down a minor third).
        int forward = ((int)to - (int)from + 12) % 12;
        if (forward == 0 || forward == 6) return 0;
        return forward <= 6 ? forward : forward - 12;
    }

    private readonly record struct IndexedNote(NoteEvent Note, int Index);
}
