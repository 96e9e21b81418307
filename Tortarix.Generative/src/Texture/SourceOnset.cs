namespace Tortarix.Generative.Texture;

using Tortarix.Theory.Core;

/// <summary>
/// Onset taken from the source part: timing and velocity only, no pitch.
/// Texture follows the rhythm of the source.
/// </summary>
public sealed record SourceOnset(long StartTick, long DurationTicks, float Velocity);
