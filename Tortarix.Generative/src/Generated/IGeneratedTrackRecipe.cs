namespace Tortarix.Generative.Generated;

/// <summary>
/// Anything that can generate a track given a <see cref="GeneratedTrackContext"/>.
/// </summary>
public interface IGeneratedTrackRecipe
{
    /// <summary>A stable identifier, e.g. <c>sub-pad</c>.</summary>
    string Id { get; }

    /// <summary>A human-facing name for the picker.</summary>
    string DisplayName { get; }

    /// <summary>A one-line blurb for the picker and inspector.</summary>
    string Description { get; }

    /// <summary>Runs the recipe against <paramref name="context"/>.</summary>
    GeneratedTrackResult Generate(GeneratedTrackContext context);
}
