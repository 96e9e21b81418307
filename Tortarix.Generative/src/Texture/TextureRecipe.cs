using Tortarix.Generative.Generated;

namespace Tortarix.Generative.Texture;

/// <summary>
/// A generative texture as a recipe. It holds its catalogue <see cref="Id"/>, its
/// <see cref="DisplayName"/>, its <see cref="Description"/>, and the <see cref="ITextureStrategy"/>
/// it runs.
/// </summary>
public sealed class TextureRecipe : IGeneratedTrackRecipe
{
    private readonly ITextureStrategy _strategy;

    public TextureRecipe(string id, string displayName, string description, ITextureStrategy strategy)
    {
        Id = id;
        DisplayName = displayName;
        Description = description;
        // The strategy is not checked here; Generate calls it on every run.
        _strategy = strategy;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public GeneratedTrackResult Generate(GeneratedTrackContext context) =>
        GeneratedTrackResult.Of(_strategy.Build(context));
}
