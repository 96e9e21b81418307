/*
 * Adds the catalog key header to each request, then hands it to the inner handler, whose response
 * returns unchanged.
 */
using System.Net.Http;

namespace Tortarix.Catalog.Security;

// Stamps every outgoing request with X-Tortarix-Catalog: <ApiKeyStore.GetApiKey()>.
public sealed class CatalogAuthHandler : DelegatingHandler
{
	public CatalogAuthHandler() : base(new HttpClientHandler()) { }
	public CatalogAuthHandler(HttpMessageHandler inner) : base(inner) { }

	protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		// The key is rebuilt for every request, and an existing header gets another value appended
		// rather than replaced.
		request.Headers.TryAddWithoutValidation("X-Tortarix-Catalog", Tortarix.Catalog.Security.ApiKeyStore.GetApiKey());
		return base.SendAsync(request, cancellationToken);
	}
}
