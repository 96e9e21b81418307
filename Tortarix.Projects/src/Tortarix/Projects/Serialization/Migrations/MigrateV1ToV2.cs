/*
 * Moves the top-level Sections and Chords properties of project.json into a new timeline.json
 * object, then writes both files back. Detach removes each property, even when it is null, and
 * returns a deep copy parsed from its JSON text.
 */
using System.Text.Json.Nodes;

namespace Tortarix.Projects.Serialization.Migrations;

/// <summary>Splits timeline collections from v1 project files into dedicated zip entries.</summary>
internal sealed class MigrateV1ToV2 : IProjectMigration
{
    public int FromVersion => 1;

    public void Migrate(ProjectArchive archive)
    {
        JsonObject? root = archive.GetFileAsJson("project.json");
        // Without project.json the archive is left unchanged.
        if (root == null)
            return;

        var timelineRoot = new JsonObject();

        JsonNode? sections = Detach(root, "Sections");
        if (sections != null)
            timelineRoot["Sections"] = sections;

        JsonNode? chords = Detach(root, "Chords");
        if (chords != null)
            timelineRoot["Chords"] = chords;

        // timeline.json is written even when neither property existed, as an empty object.
        archive.SetFileFromJson("timeline.json", timelineRoot);
        archive.SetFileFromJson("project.json", root);
    }

    private static JsonNode? Detach(JsonObject owner, string propertyName)
    {
        if (!owner.TryGetPropertyValue(propertyName, out JsonNode? value) || value == null)
        {
            owner.Remove(propertyName);
            return null;
        }

        owner.Remove(propertyName);
        return JsonNode.Parse(value.ToJsonString());
    }
}
