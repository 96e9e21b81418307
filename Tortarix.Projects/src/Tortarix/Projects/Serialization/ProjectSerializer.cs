/*
 * Turns a Project into a ProjectArchive through a mapped document, and back again after bringing
 * the archive up to the latest format.
 */
using Tortarix.Genre;
using Tortarix.Projects.Serialization.Migrations;

namespace Tortarix.Projects.Serialization;

public static class ProjectSerializer
{
    public static ProjectArchive Serialize(Project project)
    {
        var payloadDto = ProjectMapper.ToDocument(project);
        return ArchiveDocumentSerializer.Write(payloadDto);
    }

    public static Project Deserialize(ProjectArchive archive, GenreProfileLibrary genreLibrary)
    {
        // Runs on the archive before Read, which then reads it as the migration runner leaves it.
        ProjectMigrationRunner.MigrateToLatest(archive);
        var payloadDto = ArchiveDocumentSerializer.Read(archive);
        return ProjectMapper.ToProject(payloadDto, genreLibrary);
    }
}
