using Tortarix.Projects;

namespace Tortarix.UI.Studio.Projects;

/// <summary>What the new-project panel hands back: genre, tempo, key and arrangement mode.</summary>
public sealed record NewProjectResult(GenreEntry Genre, int Bpm, KeyEntry Key, ArrangementMode Mode);
