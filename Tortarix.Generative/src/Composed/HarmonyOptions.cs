using System.Collections.Immutable;
using Tortarix.Genre.Model;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Composed;

/// <summary>
/// Bundle of options the harmony plan is computed against. The <b>key</b> and <b>length</b>
/// are required; everything else has a sensible default so callers can produce plans quickly
/// for tests and CLI scratch use.
/// </summary>
/// <param name="Key">The current key.</param>
/// <param name="LengthTicks">Total piece length in ticks.</param>
/// <param name="Genre">Genre profile. Defaults to <see cref="GenreProfile.Neutral"/>.</param>
/// <param name="Form">Form skeleton under which the harmony plays out. Defaults to empty.</param>
/// <param name="TauHarmony">Harmonic sampling temperature. Defaults to 0.4.</param>
public sealed record HarmonyOptions
{
    public required MusicalKey Key { get; init; }
    public required long LengthTicks { get; init; }
    /// <summary>
    /// Genre, form and temperature have defaults, so only Key and LengthTicks must be set in an
    /// initializer.
    /// </summary>
    public GenreProfile Genre { get; init; } = GenreProfile.Neutral;
    /// <summary>
    /// Empty rather than default, so callers can enumerate Form without first checking IsDefault.
    /// </summary>
    public ImmutableArray<FormSection> Form { get; init; } = ImmutableArray<FormSection>.Empty;
    /// <summary>
    /// Used as the sampling temperature for harmony choices; lower values favour the most heavily
    /// weighted options.
    /// </summary>
    public float TauHarmony { get; init; } = 0.4f;
}
