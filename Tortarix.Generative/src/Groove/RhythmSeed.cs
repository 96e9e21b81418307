namespace Tortarix.Generative.Groove;

/// <summary>
/// The rhythmic identity of a voice:
/// <list type="bullet">
///   <item><c>EuclideanHits</c> — number of hits over the 16-step grid.</item>
///   <item><c>Rotation</c> — rotational offset applied to the grid.</item>
///   <item><c>DensityBias</c> — density bias for the voice.</item>
/// </list>
/// </summary>
public sealed record RhythmSeed(int EuclideanHits, int Rotation, float DensityBias);
