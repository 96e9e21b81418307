namespace Tortarix.Projects.Serialization.Migrations;

/// <summary>Applies ordered migrations from a file's <see cref="ProjectArchive.Version"/> up to <see cref="CurrentVersion"/>.</summary>
internal static class ProjectMigrationRunner
{
    internal const int CurrentVersion = 2;

    /// <summary>
    /// This must stay in ascending FromVersion order, because the loop applies entries in array
    /// order.
    /// </summary>
    private static readonly IProjectMigration[] Migrations =
    {
        new MigrateV1ToV2(),
    };

    public static void MigrateToLatest(ProjectArchive archive)
    {
        int start = archive.Version;
        if (start == CurrentVersion)
            return;

        if (start > CurrentVersion)
        {
            throw new InvalidOperationException(
                $"Project file version {start} is newer than supported ({CurrentVersion}). Update Tortarix to open this file.");
        }

        // Migrations run on a clone. If one throws, CopyFrom is never reached and the caller's
        // archive stays unchanged.
        ProjectArchive migrated = archive.Clone();
        foreach (IProjectMigration migration in Migrations)
        {
            // With start 1, MigrateV1ToV2 runs; versions below every FromVersion run all entries.
            if (migration.FromVersion >= start)
                migration.Migrate(migrated);
        }

        migrated.Version = CurrentVersion;
        archive.CopyFrom(migrated);
    }
}
