using System.Collections.Immutable;

namespace Tortarix.Genre.Model;

/// <summary>A named accent template: one weight per sixteenth step of a bar.</summary>
public sealed record GroovePattern(string Name, ImmutableArray<float> Steps);
