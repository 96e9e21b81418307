using Tortarix.Catalog.Patterns;
using Tortarix.Core;
using Tortarix.Generative.Grading;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Editor contract the touch controller talks to. <see cref="PianoRollCanvas"/>
/// is the first conformer; drums / chords / contours each get their own
/// conformer when they migrate.
/// </summary>
internal interface IMelodicEditor : IPatternEditor, IMelodyReceiver, IKeyboardReceiver
{
    /// <summary>
    /// Maps a pitch class to a chord for auto-chord placement; null turns that off.
    /// </summary>
    Func<PitchClass, Chord>? AutoChordResolver { get; set; }
    MusicalKey CurrentKey { get; set; }
    long DrawDuration { get; set; }

    /// <summary>Effective MIDI range for generation: visible range clamped to the layout's allowed range when set.</summary>
    (int Min, int Max) GenerationMidiRange { get; }

    /// <summary>
    /// Where the next insert lands; this is not the playhead.
    /// </summary>
    long InsertCursorTick { get; }
    string InstrumentId { get; }
    bool KeyboardHintVisible { get; set; }
    Pattern Pattern { get; }

    /// <summary>
    /// Currently-selected notes on the editor. Hosts refresh this on every
    /// selection change (rubber-band, single-tap, escape) so the
    /// <see cref="VelocityFlatWidget"/> + <see cref="PullWidget"/> have a
    /// definite "what pad edits act on" source. Empty = nothing selected.
    /// </summary>
    IReadOnlyList<NoteEvent> SelectedNotes { get; }

    /// <summary>
    /// Replace the editor's selection. Host-driven (touch controller passes
    /// through to its own get/set). Implementers store the list directly.
    /// </summary>
    void SetSelectedNotes(IReadOnlyList<NoteEvent> notes);

    /// <summary>
    /// The cursor the user sets for playback to start from; PlayheadTick follows live playback.
    /// </summary>
    long PlaybackCursorTick { get; set; }
    long PlayheadTick { get; set; }
    /// <summary>
    /// Records note edits so they can be undone.
    /// </summary>
    NoteEditRecorder Recorder { get; }

    event Action<long>? DrawDurationChanged;
    event Action<bool>? EffectsToggled;
    event Action<NoteEvent>? NoteAdded;
    /// <summary>
    /// The arguments are the note before and the note after the edit.
    /// </summary>
    event Action<NoteEvent, NoteEvent>? NoteModified;
    event Action<NoteEvent>? NoteRemoved;

    void RefreshAll();
    /// <summary>
    /// Replaces every note from fromTick onward with the given notes.
    /// </summary>
    void ReplaceNotesFrom(long fromTick, IEnumerable<NoteEvent> notes);
    /// <summary>
    /// Swaps the removed notes for the added ones as a single edit.
    /// </summary>
    void ReplaceNotes(IReadOnlyList<NoteEvent> removed, IReadOnlyList<NoteEvent> added);
    void SetEffectsToggle(bool enabled);
    /// <summary>
    /// Hooks the editor to the app message bus.
    /// </summary>
    void Subscribe(IMessageBus bus);

    /// <summary>
    /// The latest grade for the section; GradeChanged fires when SetCurrentGrade sets it.
    /// </summary>
    SectionGrade CurrentGrade { get; }
    event Action<SectionGrade>? GradeChanged;
    void SetCurrentGrade(SectionGrade grade);
}
