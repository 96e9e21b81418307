using System.Collections.Immutable;

namespace Tortarix.Genre.Model;

/// <summary>Relative weight of each note length in a genre's melodies.</summary>
public sealed record NoteLengthBias(float Whole, float Half, float Quarter, float Eighth, float Sixteenth)
{
    /// <summary>The weights in the order of the duration grid 120, 240, 480, 960, 1920 ticks.</summary>
    public ImmutableArray<float> ToRhythmWeights() => [Sixteenth, Eighth, Quarter, Half, Whole];
}
