using Tortarix.Genre;
using Tortarix.Genre.Model;

namespace Tortarix.UI.Studio.Projects;

/// <summary>A genre the new-project picker offers; a null <see cref="Profile"/> is "No Genre".</summary>
public sealed class GenreEntry(string name, GenreProfile? profile)
{
    public string Name { get; } = name;
    public GenreProfile? Profile { get; } = profile;

    /// <summary>One entry per loaded genre, then the "No Genre" entry.</summary>
    public static GenreEntry[] FromLibrary(GenreProfileLibrary library) =>
        [.. library.All.Select(p => new GenreEntry(p.Name, p)), new GenreEntry("No Genre", null)];

    public override string ToString() => Name;
}
