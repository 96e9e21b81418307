namespace Tortarix.Sequencer.Model;

/// <summary>
/// A track generated from another track by a deterministic script and a seed.
/// </summary>
public sealed record GeneratedDerivation(string SourceTrackId, string RecipeId, string Script, int Seed) : TrackDerivation;
