/*
 * Gives names to semitone distances between notes. Between takes the absolute difference of two
 * notes' MIDI numbers and passes it to FromSemitones. FromSemitones returns one of the static
 * named intervals for 0 to 12 and otherwise builds an unnamed one. Because this is a record
 * struct, equality compares both Name and Semitones.
 */
using System;

namespace Tortarix.Theory.Core;

/// <param name="Semitones">The distance in semitones. Can be negative.</param>
/// <param name="Name">Theory name (e.g. "Major 3rd", "Perfect 5th").</param>
public readonly record struct Interval(string Name, int Semitones)
{
   public override string ToString() => Name;

   /// <summary>
   /// Argument order does not matter: C4 to E4 and E4 to C4 both give Major 3rd. The distance is
   /// not reduced by octaves, so C4 to E5 (16) becomes "16 semitones".
   /// </summary>
   public static Interval Between(Note a, Note b)
       => FromSemitones(Math.Abs(b.MidiNote - a.MidiNote));

   public static Interval FromSemitones(int semitones)
   {
       // Negative values and values above 12 fall to the default arm: -3 yields "-3 semitones".
       return semitones switch
       {
           0 => Unison,
           1 => MinorSecond,
           2 => MajorSecond,
           3 => MinorThird,
           4 => MajorThird,
           5 => PerfectFourth,
           6 => Tritone,
           7 => PerfectFifth,
           8 => MinorSixth,
           9 => MajorSixth,
           10 => MinorSeventh,
           11 => MajorSeventh,
           12 => Octave,
           _ => new Interval($"{semitones} semitones", semitones),
       };
   }

   public static readonly Interval Unison = new("Unison", 0);
   public static readonly Interval MinorSecond = new("Minor 2nd", 1);
   public static readonly Interval MajorSecond = new("Major 2nd", 2);
   public static readonly Interval MinorThird = new("Minor 3rd", 3);
   public static readonly Interval MajorThird = new("Major 3rd", 4);
   public static readonly Interval PerfectFourth = new("Perfect 4th", 5);
   public static readonly Interval Tritone = new("Tritone", 6);
   public static readonly Interval PerfectFifth = new("Perfect 5th", 7);
   public static readonly Interval MinorSixth = new("Minor 6th", 8);
   public static readonly Interval MajorSixth = new("Major 6th", 9);
   public static readonly Interval MinorSeventh = new("Minor 7th", 10);
   public static readonly Interval MajorSeventh = new("Major 7th", 11);
   public static readonly Interval Octave = new("Octave", 12);
}
