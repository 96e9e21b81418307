using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;
using System.Collections.Immutable;

namespace Tortarix.Generative;

/// <summary>
/// The complete musical environment within which a generator operates.
/// 
/// This record carries everything a generator needs to know: the active scale
/// (and therefore which pitches are available), the pitch range, the tempo and
/// time grid, the velocity range, and any phrase-level constraints (starting
/// key, phrase length, locked notes).
/// 
/// Because this is a record with an `init`-only API, a complete context object
/// can be constructed in one expression and is inherently immutable. This
/// makes it safe to pass across threads or persist alongside a sequence save
/// for reproducibility.
/// </summary>
public sealed record GenerationContext
{
    /// <summary>
    /// The musical scale defining which pitch classes are available.
    /// </summary>
    public required Scale Scale { get; init; }

    /// <summary>
    /// The musical key used for transposition and chord-tone logic.
    /// Typically the same as the scale's home key, but can differ for
    /// modulations or scale-mode analysis.
    /// </summary>
    public MusicalKey Key { get; init; }

    /// <summary>
    /// MIDI note number of the lower bound of the generation range (inclusive).
    /// </summary>
    public required int LowMidi { get; init; }

    /// <summary>
    /// MIDI note number of the upper bound of the generation range (inclusive).
    /// </summary>
    public required int HighMidi { get; init; }

    /// <summary>
    /// Total phrase length in sequencer ticks. Generators should not produce
    /// notes beyond this boundary.
    /// </summary>
    public required long LengthTicks { get; init; }

    /// <summary>
    /// A rhythmic grid — the set of tick values notes should normally land on.
    /// Common values: 120 (8th note), 240 (quarter note), 480 (half note),
    /// 960 (whole note). Generators snap their output to this grid.
    /// </summary>
    public ImmutableArray<long> RhythmGrid { get; init; }
        = ImmutableArray.Create<long>(120, 240, 480, 960, 1920);

    /// <summary>
    /// A baseline velocity for generated notes, scaled by generator logic.
    /// Range 0.0–1.0.
    /// </summary>
    public float BaseVelocity { get; init; } = 0.8f;

    /// <summary>
    /// Notes already locked in place — the generator should not displace or
    /// replace these. They serve as anchors or given material.
    /// </summary>
    public ImmutableArray<NoteEvent> LockedNotes { get; init; }
        = ImmutableArray<NoteEvent>.Empty;

    /// <summary>
    /// Returns all MIDI note numbers within the range that belong to this
    /// generator's scale, ordered by pitch ascending. This is the fundamental
    /// "palette" a melodic generator draws from.
    /// </summary>
    internal IReadOnlyList<Note> ScaleNotesInRange()
    {
        // Collects the scale notes whose MIDI number lies within LowMidi..HighMidi. The result is
        // empty when LowMidi is above HighMidi or when no scale note falls between the bounds.
        var notes = new List<Note>();
        // Check a wide octave range around the target to catch edge notes
        for (int octave = LowMidi / 12 - 2; octave <= HighMidi / 12; octave++)
        {
            // Each octave is queried on its own, from two below LowMidi / 12 up to HighMidi / 12.
            // With the defaults 60 and 84, that is octaves 3 through 7. Notes outside the bounds
            // are dropped below, so a wider window only adds filtered-out work, while a narrower
            // one can lose edge notes.
            foreach (var note in Scale.NotesInRange(octave, octave))
            {
                int midi = note.MidiNote;
                // Both bounds are inclusive, so a note at exactly LowMidi or HighMidi is kept.
                if (midi >= LowMidi && midi <= HighMidi)
                    notes.Add(note);
            }
        }
        // A new list is built on every call, and nothing is cached on the record.
        return notes;
    }
}
