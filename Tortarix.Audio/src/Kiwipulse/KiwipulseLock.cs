namespace Tortarix.Audio.Kiwipulse;

/// <summary>
/// An automation value riding on one hit: <see cref="ParamId"/> takes <see cref="Value"/> while
/// that hit sounds.
/// </summary>
/// <param name="ParamId">The catalogue id of the parameter.</param>
/// <param name="Value">The value the parameter takes for this hit.</param>
public sealed record KiwipulseLock(int ParamId, float Value);
