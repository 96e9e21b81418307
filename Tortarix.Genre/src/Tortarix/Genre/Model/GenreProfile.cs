using System.Collections.Immutable;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Genre.Model;

/// <summary>
/// Everything a genre tells the generators and editors: identity, tempo, structure, melody,
/// harmony, rhythm and instruments. Built from a genre file and the profiles it names
/// (<see cref="Serialization.GenreProfileStore"/>), or <see cref="Neutral"/>.
/// </summary>
public sealed record GenreProfile
{
    /// <summary>Library key; unique ignoring case.</summary>
    public required string Name { get; init; }
    public string? Description { get; init; }
    public MainGenre MainGenre { get; init; }
    public (int min, int max) TempoRange { get; init; } = (80, 140);
    public string? TimeSignature { get; init; }

    public float SwingRatio { get; init; }
    /// <summary>Chord slot length in beats (× 480 ticks); null leaves the rhythm to the caller.</summary>
    public float? HarmonicRhythm { get; init; }
    /// <summary>Note velocity, 0..1.</summary>
    public float BaseVelocity { get; init; } = 0.8f;
    public float? Humanize { get; init; }
    public float NoteDensity { get; init; } = 0.5f;
    public float? RestProbability { get; init; }
    /// <summary>1 means unset.</summary>
    public float Temperature { get; init; } = 1f;
    public float? ChordToNoteRatio { get; init; }

    public SongStructure SongStructure { get; init; } = new()
    {
        AvailableSections = ImmutableArray<SectionDefinition>.Empty,
        DefaultArrangement = ImmutableArray<SectionRole>.Empty,
    };
    public ImmutableArray<GroovePattern> GrooveTemplates { get; init; } = ImmutableArray<GroovePattern>.Empty;
    /// <summary>The default arch [0.3, 0.8, 0.6, 0.2] counts as unset.</summary>
    public ImmutableArray<float> PhraseTensionCurve { get; init; } = [0.3f, 0.8f, 0.6f, 0.2f];
    public int TypicalPhraseLengthBars { get; init; } = 4;

    public string? Contour { get; init; }
    public int MaxGoodMelodyInterval { get; init; } = 5;
    public bool AllowChromaticNeighbors { get; init; } = true;
    /// <summary>7 means unset.</summary>
    public int MaxLeapSemitones { get; init; } = 7;
    public float? PhraseRepetition { get; init; }
    public float? TargetNoteCount { get; init; }
    /// <summary>Weights of the durations 120, 240, 480, 960 and 1920 ticks.</summary>
    public ImmutableArray<float> RhythmWeights { get; init; } = ImmutableArray<float>.Empty;
    public NoteLengthBias? NoteLengthBias { get; init; }
    /// <summary>Octave numbers (middle C is in octave 4).</summary>
    public (int Low, int High)? PreferredOctaveRange { get; init; }

    public ImmutableArray<ChordQuality> PreferredChordQualities { get; init; } = ImmutableArray<ChordQuality>.Empty;
    public ChordTransitionTable? MajorChordTransitions { get; init; }
    public ChordTransitionTable? MinorChordTransitions { get; init; }
    public ImmutableArray<Func<PitchClass, Scale>> PreferredScales { get; init; } = ImmutableArray<Func<PitchClass, Scale>>.Empty;

    public BassProfile? Bass { get; init; }
    public ChordProfile? Chord { get; init; }
    public ImmutableArray<GenreInstrument> SignatureInstruments { get; init; } = ImmutableArray<GenreInstrument>.Empty;
    public ImmutableArray<GenreInstrument> TypicalInstruments { get; init; } = ImmutableArray<GenreInstrument>.Empty;

    /// <summary>
    /// A genre that asks for nothing: every member at its unset value, an empty song structure,
    /// tempo 80-140. The chosen defaults of the other numbers (velocity 0.8, density 0.5,
    /// four-bar phrases, good melody steps up to a fourth) are middle-of-the-road values.
    /// </summary>
    public static GenreProfile Neutral { get; } = new() { Name = "Neutral" };
}
