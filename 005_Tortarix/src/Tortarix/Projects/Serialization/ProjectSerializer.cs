using App.Json;
using Tortarix.Genre;
using Model;

namespace Tortarix.Projects.Serialization;

public static class ProjectSerializer
{
    public static ProjectArchive Serialize(Project project)
    {
        var payloadDto = ProjectMapper.ToDocument(project);
        return ProjectArchiveCodec.ToArchive(payloadDto);
    }

    /// <summary>
    /// Migration runs on the archive before decoding, so the codec and mapper only ever see the
    /// current format.
    /// </summary>
    public static Project Deserialize(ProjectArchive archive, GenreProfileLibrary genreLibrary)
    {
        ProjectMigrator.Migrate(archive);
        var payloadDto = ProjectArchiveCodec.FromArchive(archive);
        return ProjectMapper.ToProject(payloadDto, genreLibrary);
    }
}
