/*
 * Migration step 1 moves the ArrangementSounds and ArrangementPhrases properties out of
 * project.json into a new composition.json, then writes the trimmed project.json back. When
 * project.json is absent it does nothing. composition.json is written even when both properties
 * are missing, as an empty object.
 */
using System.Text.Json.Nodes;
using Tortarix.Projects.Serialization;
using Model;

namespace App.Migrations;

internal sealed class LegacyFieldsMigration : IArchiveVersioned
{
    public int Version => 1;

    public void ApplyArchive(ProjectArchive archive)
    {
        var project = archive.GetFileAsJson("project.json");
        if (project == null)
        {
            return;
        }

        var composition = new JsonObject();

        var sounds = DetachNode(project, "ArrangementSounds");
        if (sounds != null)
        {
            composition["ArrangementSounds"] = sounds;
        }

        var phrases = DetachNode(project, "ArrangementPhrases");
        if (phrases != null)
        {
            composition["ArrangementPhrases"] = phrases;
        }

        archive.SetFileFromJson("composition.json", composition);

        archive.SetFileFromJson("project.json", project);
    }

    /// <summary>
    /// Removes the property whether it is absent, null or set, and returns null in the first two
    /// cases. Otherwise it returns a copy re-parsed from the value's JSON text.
    /// </summary>
    private static JsonNode DetachNode(JsonObject source, string propertyName)
    {
        if (!source.TryGetPropertyValue(propertyName, out var node) || node == null)
        {
            source.Remove(propertyName);
            return null;
        }
        source.Remove(propertyName);

        return JsonNode.Parse(node.ToJsonString());
    }
}
