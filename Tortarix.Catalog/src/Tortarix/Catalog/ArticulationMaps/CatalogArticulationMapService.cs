using System.Collections.Immutable;
using System.Net;
using System.Text.Json;
using App.ArticulationMapping;
using Tortarix.Core;
using Tortarix.Core.Security;
using Microsoft.Extensions.Options;

namespace Tortarix.Catalog.ArticulationMaps;

/// <summary>
/// Provides access to shared articulation maps published by the catalog service.
/// </summary>
public sealed class CatalogArticulationMapService
{
	private readonly string _baseUri;
	private readonly string _cacheDir;
	private readonly HttpClient _http;

	public CatalogArticulationMapService(HttpClient http, IOptions<CatalogOptions> options)
	{
		_http = http;
		_baseUri = options.Value.Uri.TrimEnd('/');
		_cacheDir = options.Value.ResolvedArticulationMapsPath;
	}

	/// <summary>
	/// Gets an articulation map for a plugin from the catalog service,
	/// first checking the local cache before making a network request.
	/// </summary>
	public async Task<CatalogArticulationMapDefinition?> GetByPluginAsync(
		string pluginId,
		string? programName = null,
		CancellationToken ct = default)
	{
		var all = await GetAllForPluginAsync(pluginId, ct);
		return SelectPreferred(all, programName);
	}

	/// <summary>
	/// Gets every articulation map for a plugin from the catalog service.
	/// Returns an empty array if no maps have been published.
	/// </summary>
	public async Task<ImmutableArray<CatalogArticulationMapDefinition>> GetAllForPluginAsync(
		string pluginId,
		CancellationToken ct = default)
	{
		// Any readable cache file skips the network, even one that holds no maps.
		var cached = TryGetFromCache(pluginId);
		if (cached.HasValue)
			return cached.Value;

		var maps = await FetchFromNetworkAsync(pluginId, ct);
		// Only a 404, or a body that parses to null, reaches this point. Other HTTP failures
		// propagate to the caller.
		if (maps is null)
			return ImmutableArray<CatalogArticulationMapDefinition>.Empty;

		// The raw Instrument array is cached, so a later cache read goes through the same parser
		// as a download.
		await CacheDefinitionsAsync(pluginId, maps, ct);

		return maps.Select(ArticulationMapper.ToCatalogDefinition).ToImmutableArray();
	}

	private static CatalogArticulationMapDefinition? SelectPreferred(
		ImmutableArray<CatalogArticulationMapDefinition> definitions,
		string? programName)
	{
		if (definitions.IsDefaultOrEmpty)
			return null;

		if (!string.IsNullOrEmpty(programName))
		{
			// A program name must match InstrumentName exactly. Without a match, the map with no
			// instrument name is used as the plugin default, or null if there is none.
			var preferred = definitions.FirstOrDefault(d => d.InstrumentName == programName);
			if (preferred is not null)
				return preferred;
		}

		return definitions.FirstOrDefault(d => d.InstrumentName is null);
	}

	private string GetCachePath(string pluginId)
	{
		var safe = string.Join("_", pluginId.Split(Path.GetInvalidFileNameChars()));
		// The encrypted catalog copies live in their own subfolder, apart from the plain local
		// maps that LocalArticulationMapService reads from the maps folder itself.
		return Path.Combine(_cacheDir, "catalog", safe + ".aml");
	}

	private async Task<Instrument[]?> FetchFromNetworkAsync(
		string pluginId,
		CancellationToken ct)
	{
		try
		{
			// Escaping keeps an id containing '/' or '?' in a single path segment.
			var escapedId = Uri.EscapeDataString(pluginId);
			var json = await _http.GetStringAsync(_baseUri + "/articulationmaps/" + escapedId, ct);

			return ParseProtocolResponses(json);
		}
		catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
		{
			return null;
		}
	}

	private static Instrument[]? ParseProtocolResponses(string json)
	{
		try
		{
			// Both a JSON array and a single map object are accepted. A JSON error from the
			// single-object attempt is not caught here.
			var responses = JsonSerializer.Deserialize<Instrument[]>(json, CatalogSerializer.Options);
			if (responses is not null)
				return responses;
		}
		catch (JsonException)
		{
			// Fall back to a single map object.
		}

		var single = JsonSerializer.Deserialize<Instrument>(json, CatalogSerializer.Options);
		return single is not null ? [ single ] : null;
	}

	private ImmutableArray<CatalogArticulationMapDefinition>? TryGetFromCache(string pluginId)
	{
		var path = GetCachePath(pluginId);
		if (!File.Exists(path))
			return null;

		try
		{
			var json = CacheProtection.ReadEncrypted(path);
			var responses = ParseProtocolResponses(json);

			return responses is not null
				? responses.Select(ArticulationMapper.ToCatalogDefinition).ToImmutableArray()
				: null;
		}
		catch
		{
			return null;
		}
	}

	private async Task CacheDefinitionsAsync(
		string pluginId,
		Instrument[] maps,
		CancellationToken ct)
	{
		Directory.CreateDirectory(_cacheDir);
		var json = JsonSerializer.Serialize(maps, CatalogSerializer.Options);
		await CacheProtection.WriteEncryptedAsync(GetCachePath(pluginId), json, ct);
	}
}
