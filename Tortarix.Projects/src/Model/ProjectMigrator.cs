/*
 * Upgrades a project archive to version 2 by running the migration steps on a clone. The result is
 * copied back only after every step finishes. Archives already at version 2 return at once, and
 * newer ones throw.
 */
using System;
using App.Migrations;
using Tortarix.Projects.Serialization;

namespace Model;

internal static class ProjectMigrator
{
    internal const int TargetVersion = 2;

    public static void Migrate(ProjectArchive archive)
    {
        var version = archive.Version;
        if (version == TargetVersion) return;

        if (version > TargetVersion)
        {
            throw new InvalidOperationException(
                $"Project file version {version} is newer than supported version {TargetVersion}");
        }

        var working = archive.Clone();

        foreach (var step in MigrationSteps)
        {
            // A step runs when its Version is at least the archive's version, so an archive at
            // version 0 or 1 runs the version 1 step.
            if (step.Version >= version)
            {
                step.ApplyArchive(working);
            }
        }

        working.Version = TargetVersion;
        archive.CopyFrom(working);
    }

    private static readonly IArchiveVersioned[] MigrationSteps =
    [
        new LegacyFieldsMigration()
    ];
}
