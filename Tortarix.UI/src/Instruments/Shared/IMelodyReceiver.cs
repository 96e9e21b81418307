using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Touch-driven note placement. Implemented by <see cref="PianoRollCanvas"/>;
/// the touch controller talks to it without knowing about the canvas type.
/// </summary>
internal interface IMelodyReceiver
{
    /// <summary>Octave that next PC edits land in. Drill-down taps target this.</summary>
    int CurrentOctave { get; }

    /// <summary>
    /// Multi-pulse arpeggio at the insert cursor. The chord is broken out
    /// one tone per pulse, cycling through <paramref name="pattern"/>'s
    /// chord-step indices and octave offsets — see
    /// <see cref="Tortarix.Catalog.Patterns.ArpeggioPatternDefinition"/> for
    /// shape, bundled shapes and inter-measure-loop behaviour. Total
    /// duration is <c>pattern.StepIndices.Count * noteDuration</c>; the
    /// cursor advances by that total when the burst commits.
    /// </summary>
    void InsertArpeggio(Chord chord, Tortarix.Catalog.Patterns.ArpeggioPatternDefinition pattern,
        long noteDuration, float velocity = 0.8f, OctaveNudge nudge = OctaveNudge.None);

    /// <summary>
    /// Inserts every chord tone at the insert cursor. The nudge shifts it one octave down or up.
    /// </summary>
    void InsertChord(Chord chord, long duration, float velocity = 0.8f, bool playAudio = true, OctaveNudge nudge = OctaveNudge.None);

    /// <summary>
    /// Inserts pc in the given octave, so the default C is placed as C4 (MIDI 60 under the usual
    /// numbering).
    /// </summary>
    void InsertNote(PitchClass pc, long duration, int octave = 4, float velocity = 0.8f, bool playAudio = true);

    /// <summary>
    /// Auditions a chord in context without adding it to the pattern. rootOnly sounds only the
    /// root.
    /// </summary>
    void PreviewInContext(Chord chord, long duration, Tortarix.Catalog.Patterns.ArpeggioPatternDefinition? arpeggioPattern = null, bool rootOnly = false);
    /// <summary>
    /// Moves the insert cursor forward by duration and leaves a rest.
    /// </summary>
    void SkipDuration(long duration);
    /// <summary>
    /// Reverts the last touch insert.
    /// </summary>
    void Undo();
}
