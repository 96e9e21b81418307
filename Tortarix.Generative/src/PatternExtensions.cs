namespace Tortarix.Generative;

using Tortarix.Sequencer.Model;

/// <summary>Convenience extensions for any <see cref="IMelodyGenerator"/>.</summary>
public static class PatternExtensions
{
    /// <summary>Clears the given pattern and fills it with generator output for the given context.</summary>
    public static void FillPattern(this IMelodyGenerator generator, Pattern pattern, GenerationContext context, Random? random = null)
    {
        // Generation runs before Clear, so a throwing generator leaves the existing notes in
        // place.
        var used = random ?? Random.Shared;
        var notes = generator.Generate(context, used);
        // Clearing replaces all content; the pattern's own length is not changed to the context
        // length.
        pattern.Clear();
        foreach (var note in notes)
        {
            pattern.AddNote(note);
        }
    }

    /// <summary>Creates a new pattern filled with generator output for the given context.</summary>
    public static Pattern GeneratePattern(this IMelodyGenerator generator, string name, GenerationContext context, Random? random = null)
    {
        var used = random ?? Random.Shared;
        var notes = generator.Generate(context, used);
        // The pattern length comes from the context, matching the range the generator filled.
        var pattern = new Pattern(name, context.LengthTicks);
        foreach (var note in notes)
        {
            pattern.AddNote(note);
        }

        return pattern;
    }
}
