using System.Text.Json;
using App.ArticulationMapping;
using Catalog.Sync;

namespace Tortarix.Catalog.Profiles;

// Reads the encrypted per-type profile bundles. Each Load*Profiles call maps every profile's ID to its
// serialized JSON; Resolve looks a row's JSON up by its id across all type bundles.
public sealed class ProfileStore : Tortarix.Core.IProfileJsonResolver
{
	private readonly string _root;
	/// <summary>
	/// Guards _resolveQueryCache so concurrent Resolve and invalidate calls see a whole map or
	/// null.
	/// </summary>
	private readonly object _gate = new();
	// Lazily built map of row id to raw row JSON; cleared by InvalidateResolveCache.
	private Dictionary<string, string>? _resolveQueryCache;
	// The 5 type directories whose bundles Resolve scans.
	private static readonly string[] _AllBaseTypeDirs =
		[CatalogConstants.SubFolders.Harmony.HarmonyDir, CatalogConstants.SubFolders.Melody.MelodyDir, CatalogConstants.SubFolders.Rhythm.RhythmDir, CatalogConstants.SubFolders.Accompaniment.BassDir,
			CatalogConstants.SubFolders.Accompaniment.ChordDir];

	public ProfileStore(Microsoft.Extensions.Options.IOptions<CatalogOptions> options)
	{
		_root = options.Value.ResolvedProfilesPath;
	}

	public string? Resolve(string profileId)
	{
		// The first call builds the map from disk, and later calls reuse it until invalidated. An
		// unknown ID returns null.
		return _ResolveQueryCache().GetValueOrDefault(profileId);
	}

	public void InvalidateResolveCache()
	{
		lock (_gate)
		{
			// The next Resolve re-reads every bundle. The Load methods never cache and always read
			// from disk.
			_resolveQueryCache = null;
		}
	}

	public IReadOnlyDictionary<string, string> LoadBassProfiles()
	{
		return _LoadCanonical<RhythmPreset>(CatalogConstants.SubFolders.Accompaniment.BassDir);
	}

	public IReadOnlyDictionary<string, string> LoadChordProfiles()
	{
		return _LoadCanonical<ChordPreset>(CatalogConstants.SubFolders.Accompaniment.ChordDir);
	}

	public IReadOnlyDictionary<string, string> LoadHarmonyProfiles()
	{
		return _LoadCanonical<HarmonyPreset>(CatalogConstants.SubFolders.Harmony.HarmonyDir);
	}

	public IReadOnlyDictionary<string, string> LoadMelodyProfiles()
	{
		return _LoadCanonical<MelodyPreset>(CatalogConstants.SubFolders.Melody.MelodyDir);
	}

	public IReadOnlyDictionary<string, string> LoadRhythmProfiles()
	{
		return _LoadCanonical<GroovePreset>(CatalogConstants.SubFolders.Rhythm.RhythmDir);
	}

	/// <summary>
	///     Deserializes the bundle's row array and writes each row, re-serialized, under its Id.
	///     Returns an empty map when the bundle is missing or unreadable.
	/// </summary>
	private IReadOnlyDictionary<string, string> _LoadCanonical<T>(string subsystemType) where T : PresetBase
	{
		Dictionary<string, string> result = new();
		// Same root, type folder and file layout that _ReadBundleArray reads.
		string path = Path.Combine(_root, subsystemType, CatalogConstants.SubFolders.Bundle.ProfilesFileName);
		if (!File.Exists(path))
		{
			return result;
		}

		try
		{
			T[]? profiles = JsonSerializer.Deserialize<T[]>(Tortarix.Core.Security.CacheProtection.ReadEncrypted(path), CatalogSerializer.Options);
			if (profiles is null)
			{
				return result;
			}

			foreach (T profile in profiles)
			{
				// The stored JSON is T's serialization, so it can differ from the raw row text
				// that Resolve returns.
				string json = JsonSerializer.Serialize(profile, CatalogSerializer.Options);
				// With duplicate Ids the last row wins. A null Id throws, and the catch below then
				// returns only the rows added before it.
				result[profile.Id] = json;
			}
		}
		catch (Exception ex)
		{
			// Logged to stderr and swallowed, so callers get the rows loaded before the failure.
			Console.Error.WriteLine($"{CatalogConstants.Diagnostics.ProfileStoreFailToReadProfilesFromPrefix}{path}{CatalogConstants.Diagnostics.ProfileStoreFailToReadProfilesFromSuffix}{ex.Message}");
		}

		return result;
	}

	/// <summary>
	///     Enumerates every row across the 5 base type bundles and picks out the Resolve ID map.
	/// </summary>
	private Dictionary<string, string> _ResolveQueryCache()
	{
		lock (_gate)
		{
			if (_resolveQueryCache is not null)
			{
				return _resolveQueryCache;
			}

			// IDs match case-sensitively.
			Dictionary<string, string> result = new(StringComparer.Ordinal);
			foreach (string strType in _AllBaseTypeDirs)
			{
				foreach (string rowJson in _ReadBundleArray(strType))
				{
					using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(rowJson);
					// Index each row by its id string.
					if (doc.RootElement.TryGetProperty(CatalogConstants.SubFolders.ProfileRow.Key, out System.Text.Json.JsonElement idEl))
					{
						string? bundleKey = idEl.GetString();
						// A JSON null id is skipped.
						if (bundleKey is not null)
						{
							// On an id clash, a later type directory overwrites an earlier one, in
							// _AllBaseTypeDirs order.
							result[bundleKey] = rowJson;
						}
					}
				}
			}

			// Cached even when empty, so missing bundles stay unchecked until invalidation.
			_resolveQueryCache = result;
			return result;
		}
	}

	// Reads the bundle for the named type and returns each row's raw JSON. Returns empty when the file
	// is missing or malformed, consistent with the canonical loader's swallow-on-failure contract.
	private List<string> _ReadBundleArray(string subsystemType)
	{
		string path = Path.Combine(_root, subsystemType, CatalogConstants.SubFolders.Bundle.ProfilesFileName);
		if (!File.Exists(path))
		{
			return [];
		}

		try
		{
			JsonDocument doc = JsonDocument.Parse(Tortarix.Core.Security.CacheProtection.ReadEncrypted(path));
			try
			{
				List<string> rows = [];
				JsonElement root = doc.RootElement;
				// A non-array root throws here, and the catch below turns that into an empty list.
				foreach (JsonElement row in root.EnumerateArray())
				{
					// The text is copied out as strings so the document can be disposed before
					// returning.
					rows.Add(row.GetRawText());
				}

				return rows;
			}
			finally
			{
				doc.Dispose();
			}
		}
		catch
		{
			// Read, decrypt and parse failures all yield an empty list, with nothing logged.
			return [];
		}
	}
}
