using Tortarix.Core;

namespace Tortarix.Genre.Model;

/// <summary>An instrument a genre is known for, matched to an installed one by family and name.</summary>
public sealed record GenreInstrument(string Name, string? Description, GeneralMidiFamily Family, int? GeneralMidiProgram, float Weight);
