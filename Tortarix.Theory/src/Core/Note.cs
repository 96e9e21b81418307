using System;
using System.Collections.Generic;
using System.Linq;

namespace Tortarix.Theory.Core;

/// <summary>
/// Represents a single musical note: pitch class + octave number.
/// Uses scientific pitch notation where Middle C is C4 (MIDI note 60).
/// </summary>
public readonly record struct Note(PitchClass Pitch, int Octave)
    : IComparable<Note>
{
    /// <summary>MIDI note number (0–127). C0 = 12, middle C (C4) = 60.</summary>
    public int MidiNote => (Octave + 1) * 12 + (int)Pitch;

    /// <summary>
    /// Ordering follows MidiNote, so B3 sorts before C4.
    /// </summary>
    public int CompareTo(Note other) => MidiNote.CompareTo(other.MidiNote);

    /// <summary>Create a Note from a MIDI number.</summary>
    public static Note FromMidi(int midi)
    {
        // Worked example: 61 gives pitch 61 % 12 = 1 (Cs) and octave 61 / 12 - 1 = 4, so C#4.
        // Floor division keeps numbers below 0 valid: -1 is B in octave -2.
        var pitch = (PitchClass)(((midi % 12) + 12) % 12);
        var octave = (int)Math.Floor(midi / 12.0) - 1;
        return new Note(pitch, octave);
    }

    /// <summary>Flat names for the black keys (Db, Eb, Gb, Ab, Bb).</summary>
    public static readonly IReadOnlyDictionary<PitchClass, string> FlatNames =
        new Dictionary<PitchClass, string>
        {
            [PitchClass.Cs] = "Db",
            [PitchClass.Ds] = "Eb",
            [PitchClass.Fs] = "Gb",
            [PitchClass.Gs] = "Ab",
            [PitchClass.As] = "Bb",
        };

    /// <summary>Name + octave, e.g. "C#4", "D#4".</summary>
    public override string ToString()
    {
        var name = Pitch switch
        {
            PitchClass.Cs => "C#",
            PitchClass.Ds => "D#",
            PitchClass.Fs => "F#",
            PitchClass.Gs => "G#",
            PitchClass.As => "A#",
            _ => Pitch.ToString(),
        };
        // Black keys are always spelled as sharps here. FlatNames is not used.
        return $"{name}{Octave}";
    }

    /// <summary>Transpose up or down by semitones.</summary>
    public Note Transpose(int semitones) => FromMidi(MidiNote + semitones);

    /// <summary>Transpose by an interval.</summary>
    public Note Transpose(Interval interval)
        => Transpose(interval.Semitones);

    /// <summary>
    /// Input is clamped to 0..127 first, so 200 names the same as 127, which is "G9".
    /// </summary>
    public static string NameFromMidi(int midi)
        => FromMidi(Math.Clamp(midi, 0, 127)).ToString();
}
