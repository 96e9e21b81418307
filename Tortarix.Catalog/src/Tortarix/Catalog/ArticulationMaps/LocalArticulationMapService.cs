using System.Text.Json;
using App.ArticulationMapping;
using Microsoft.Extensions.Options;
using Tortarix.Core;

namespace Tortarix.Catalog.ArticulationMaps;

/// <summary>
/// Looks up articulation maps stored in the local articulation-map directory.
/// </summary>
public sealed class LocalArticulationMapService
{
	private readonly string _mapsDir;

	public LocalArticulationMapService(IOptions<CatalogOptions> options)
	{
		_mapsDir = options.Value.ResolvedArticulationMapsPath;
	}

	/// <summary>
	/// Searches the local articulation-map directory for a map that matches the given plugin.
	/// Returns the first match or <c>null</c> if nothing is found locally.
	/// </summary>
	public CatalogArticulationMapDefinition? FindForPlugin(string pluginId, string? programName)
	{
		if (!Directory.Exists(_mapsDir))
			return null;

		// The file "<plugin>.<program>.aml" is tried first, then "<plugin>.aml".
		if (!string.IsNullOrEmpty(programName))
		{
			var preferred = TryReadDefinition(GetPreferredFilePath(pluginId, programName));
			if (preferred is not null)
				return preferred;
		}

		return TryReadDefinition(GetPreferredFilePath(pluginId, null));
	}

	private string GetPreferredFilePath(string pluginId, string? instrumentId)
	{
		var safe = SanitizeFileName(pluginId);
		// For example, plugin "Strings" with program "Legato" gives "Strings.Legato.aml".
		var name = string.IsNullOrEmpty(instrumentId)
			? safe + ".aml"
			: safe + "." + SanitizeFileName(instrumentId) + ".aml";

		return Path.Combine(_mapsDir, name);
	}

	private static string SanitizeFileName(string name) =>
		string.Join("_", name.Split(Path.GetInvalidFileNameChars()));

	private static CatalogArticulationMapDefinition? TryReadDefinition(string path)
	{
		if (!File.Exists(path))
			return null;

		try
		{
			var json = File.ReadAllText(path);
			// Each local file holds a single map object, not an array.
			var protocol = JsonSerializer.Deserialize<Instrument>(json, CatalogSerializer.Options);

			return protocol is not null ? ArticulationMapper.ToCatalogDefinition(protocol) : null;
		}
		catch (Exception ex)
		{
			Logger.Warn($"Failed to read articulation map file {path}: {ex.Message}");
			return null;
		}
	}
}
