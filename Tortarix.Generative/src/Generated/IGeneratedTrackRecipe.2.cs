/*
 * Named, described track generator: Generate turns a context into a result.
 */
namespace Tortarix.Generative.Generated;

public interface IGeneratedTrackRecipe
{
    string Id { get; }

    string DisplayName { get; }

    string Description { get; }

    GeneratedTrackResult Generate(GeneratedTrackContext context);
}
