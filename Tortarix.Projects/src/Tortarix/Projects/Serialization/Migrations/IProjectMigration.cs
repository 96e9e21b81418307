namespace Tortarix.Projects.Serialization.Migrations;

/// <summary>
/// Migration step that upgrades a <see cref="ProjectArchive"/> from version
/// <see cref="FromVersion"/> to <see cref="FromVersion"/> + 1.
/// </summary>
internal interface IProjectMigration
{
    /// <summary>
    /// Each step raises the version by exactly one, so steps chain in FromVersion order.
    /// </summary>
    int FromVersion { get; }
    void Migrate(ProjectArchive archive);
}
