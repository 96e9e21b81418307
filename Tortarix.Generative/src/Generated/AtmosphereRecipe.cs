using Tortarix.Generative.Arrangement;

namespace Tortarix.Generative.Generated;

/// <summary>
/// The default recipe: a sustained shimmer an octave above the master.
/// <c>script:octave-shimmer</c> is its editable script counterpart.
/// </summary>
public sealed class AtmosphereRecipe : IGeneratedTrackRecipe
{
    /// <summary>
    /// Looked up by exact, case-sensitive match in GeneratedTrackRecipes.Find, so renaming it
    /// breaks stored references.
    /// </summary>
    public string Id => "atmosphere";
    public string DisplayName => "Atmosphere";
    public string Description => "A soft shimmer an octave above the master, held across each chord.";

    /// <summary>
    /// Twelve semitones lifts each note one octave, and velocity is halved, e.g. 100 becomes 50;
    /// the context range still bounds the result.
    /// </summary>
    public GeneratedTrackResult Generate(GeneratedTrackContext context)
    {
        // The pitch range passed here lets the shimmer stay inside LowMidi to HighMidi even when
        // an octave up would leave it.
        return GeneratedTrackResult.Of(SustainedDerivation.Build(
            context.MasterNotes, context.LengthTicks, semitoneOffset: 12, velocityScale: 0.5f,
            context.LowMidi, context.HighMidi));
    }
}
