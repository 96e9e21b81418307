/*
 * Turns a project's property bag into a string dictionary and back, recognizing only the
 * arrangement seed key.
 */
using System.Collections.Generic;

namespace Tortarix.Projects.Serialization;

/// <summary>
/// Serializes ProjectPropertyBag to a flat Dictionary&lt;string, string&gt; for on-disk storage.
/// </summary>
internal static class ProjectPropertiesSerializer
{
    /// <summary>
    /// Returns null rather than an empty dictionary, both when the bag is absent or empty and when
    /// it holds nothing this method writes.
    /// </summary>
    public static Dictionary<string, string>? Save(Project project)
    {
        var bag = project.PropertiesOrNull;
        if (bag is null || bag.IsEmpty)
            return null;

        var dict = new Dictionary<string, string>();

        // The seed is stored as its decimal text, so 42 becomes "42" under the property's name.
        if (bag.TryGet(ProjectProperties.ArrangementSeed, out int seed))
            dict[ProjectProperties.ArrangementSeed.Name] = seed.ToString();

        return dict.Count == 0 ? null : dict;
    }

    public static void Load(Project project, Dictionary<string, string>? properties)
    {
        if (properties is null || properties.Count == 0) return;

        // A missing key or text that is not a valid int leaves the project's properties untouched,
        // with no error.
        if (properties.TryGetValue(ProjectProperties.ArrangementSeed.Name, out string? seedStr)
            && int.TryParse(seedStr, out int seed))
            project.Properties.Set(ProjectProperties.ArrangementSeed, seed);
    }
}
