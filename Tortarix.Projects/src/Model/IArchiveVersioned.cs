/*
 * Contract for model objects that report a version number and update themselves from a project
 * archive.
 */
using Tortarix.Projects.Serialization;

namespace Model;

internal interface IArchiveVersioned
{
	int Version { get; }

	void ApplyArchive(ProjectArchive archive);
}
