using System.Net.Http;
using Tortarix.Core;

namespace Tortarix.Catalog.Security;

// Logs non-2xx response status + body + method + URL via Logger.Error, then returns the response unchanged.
public sealed class FailedRequestLogger : DelegatingHandler
{
	public FailedRequestLogger(HttpMessageHandler inner) : base(inner) { }

	protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
		if (!response.IsSuccessStatusCode)
		{
			// Only failed responses are read here. Successful bodies pass through untouched.
			string body = await response.Content.ReadAsStringAsync(cancellationToken);
			// Cap log noise at 500 characters.
			if (body.Length > 500)
			{
				// A 1200-character body logs its first 500 characters plus the suffix.
				body = body.Substring(0, 500) + Tortarix.Catalog.Security.Constants.Log._ResponseTruncatedSuffix;
			}

			Tortarix.Core.Logger.Error($"HTTP {(int)response.StatusCode} {response.ReasonPhrase} on {request.Method} {request.RequestUri} - body: {body}");
		}

		// Failures are logged, not thrown, so callers still judge the status themselves.
		return response;
	}
}
