using System.Collections.Generic;
using Tortarix.Core;

namespace Tortarix.Projects.Recommendations;

/// <summary>
/// How a single instrument family behaves under the recommendation engine.  A
/// plain data record, one static singleton per family.
/// </summary>
public sealed record InstrumentTraits
{
    /// <summary>Whether a semitone passing tone reads as deliberate.</summary>
    public bool AllowChromaticNeighbors { get; init; } = true;

    /// <summary>The widest chord root motion an instrument finds easy, in semitones.</summary>
    public int MaxChordRootDistance { get; init; } = 12;

    /// <summary>The largest interval that is a good melodic move.</summary>
    public int MaxGoodInterval { get; init; } = 5;

    /// <summary>Degrees an instrument reaches cheaply without changing position.</summary>
    public IReadOnlySet<int> OpenStringRoots { get; init; } = EmptyDegrees;

    /// <summary>Whether an instrument promotes chord tones over scale tones.</summary>
    public bool PromoteChordTones { get; init; }

    /// <summary>Degrees an instrument prefers.</summary>
    public IReadOnlySet<int> PromotedScaleDegrees { get; init; } = EmptyDegrees;

    /// <summary>The traits for a General MIDI family, or <c>null</c> for percussion.</summary>
    public static InstrumentTraits? ForFamily(GeneralMidiFamily family) => family switch
    {
        GeneralMidiFamily.Guitar => Guitar,
        GeneralMidiFamily.Bass => Bass,
        _ when IsMelodic(family) => Piano,
        _ => null,
    };

    /// <summary>Whether a family carries pitch at all, percussion does not.</summary>
    public static bool IsMelodic(GeneralMidiFamily family) => family
        is not (GeneralMidiFamily.Drums or GeneralMidiFamily.Percussive or GeneralMidiFamily.SoundEffects or GeneralMidiFamily.SynthEffects);

    /// <summary>
    /// Static fields initialize in textual order, so this set must stay above Piano, Guitar and
    /// Bass; if it moved below them, their defaults would read null. One instance is shared by
    /// every record that keeps the default, and callers only see it as read-only.
    /// </summary>
    private static readonly IReadOnlySet<int> EmptyDegrees = new HashSet<int>();

    /// <summary>
    /// Guitar reads this set when it is built, so it also has to stay declared above Guitar. Piano
    /// and Bass do not set this property, so they keep the empty default.
    /// </summary>
    private static readonly IReadOnlySet<int> GuitarPromotedDegrees = new HashSet<int> { 0, 2, 4, 7, 9 };

    /// <summary>
    /// Listing order has no effect because membership is all a set keeps, and a repeated value
    /// would be stored once. Like the set above, it must come before Guitar.
    /// </summary>
    private static readonly IReadOnlySet<int> GuitarOpenStringRoots = new HashSet<int> { 4, 9, 2, 7, 11 };

    /// <summary>The default traits, used for every pitched family without its own.</summary>
    public static readonly InstrumentTraits Piano = new();

    /// <summary>Guitar traits, favouring open-string keys.</summary>
    public static readonly InstrumentTraits Guitar = new()
    {
        PromotedScaleDegrees = GuitarPromotedDegrees,
        OpenStringRoots = GuitarOpenStringRoots,
    };

    /// <summary>Bass traits, favouring small steps and chord tones.</summary>
    public static readonly InstrumentTraits Bass = new()
    {
        MaxGoodInterval = 3,
        MaxChordRootDistance = 5,
        PromoteChordTones = true,
    };
}
