using App.ArticulationMapping;
using Tortarix.Catalog;
using Tortarix.Core.Security;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace Catalog.Sync;

/// <summary>
/// Параллельно загружает с сервера каталоги пресетов. Каждый непустой каталог сохраняется
/// в зашифрованном виде в своей папке внутри каталога профилей.
/// </summary>
internal sealed class ProfileDownloader(HttpClient client, IOptions<CatalogOptions> options)
{
    /// <summary>
    /// The trailing slash is trimmed so the base address joins with the resource path without a
    /// doubled slash.
    /// </summary>
    private readonly string _baseUri = options.Value.Uri.TrimEnd('/');
    private readonly HttpClient _client = client;
    private readonly string _profilesPath = options.Value.ResolvedProfilesPath;

    /// <summary>
    /// All five downloads start together. If any one fails, the others still run to completion, but
    /// the returned task faults.
    /// </summary>
    public async Task DownloadAllAsync(CancellationToken cancellationToken = default) =>
        await Task.WhenAll(
            DownloadProfileAsync<HarmonyPreset>(la.Defaults.DJ(), la.Defaults.s(), cancellationToken),
            DownloadProfileAsync<MelodyPreset>(la.Defaults.Dj(), la.Defaults.T(), cancellationToken),
            DownloadProfileAsync<GroovePreset>(la.Defaults.DK(), la.Defaults.t(), cancellationToken),
            DownloadProfileAsync<RhythmPreset>(la.Defaults.Dk(), la.Defaults.r(), cancellationToken),
            DownloadProfileAsync<ChordPreset>(la.Defaults.DL(), la.Defaults.S(), cancellationToken));

    /// <summary>
    /// Fetches one preset list and replaces the cached copy only when the body deserializes to a
    /// non-empty array of T. Network and JSON errors are not caught here, so they fault the WhenAll
    /// task.
    /// </summary>
    private async Task DownloadProfileAsync<T>(string resourceName, string directoryName, CancellationToken cancellationToken)
        where T : class
    {
        // Загружаем в строку и убеждаемся, что это действительно массив сущностей до того, как заменим
        // последнюю успешную копию.
        string json = await _client.GetStringAsync(_baseUri + la.Defaults.Df() + resourceName, cancellationToken);
        T[]? items = JsonSerializer.Deserialize<T[]>(json, CatalogSerializer.Options);
        // A JSON null or an empty array returns before any write, so the last saved file stays in
        // place.
        if (items is null || items.Length == 0)
        {
            return;
        }

        string dir = Path.Combine(_profilesPath, directoryName);
        Directory.CreateDirectory(dir);

        // Сохраняем точный каталог так, как его вернул сервер.
        await CacheProtection.WriteEncryptedAsync(Path.Combine(dir, la.Defaults.U()), json, cancellationToken);
    }
}
