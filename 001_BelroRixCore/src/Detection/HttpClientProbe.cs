/*
 * Sends a GET and returns the status code along with the URL the exchange ended at.
 */
namespace BelroRix.Core.Detection;

public sealed class HttpClientProbe : IHttpProbe
{
    private readonly HttpClient _http;

    public HttpClientProbe(HttpClient http) => _http = http;

    public async Task<HttpProbeResult> ProbeAsync(string url, CancellationToken ct = default)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // After any redirects HttpClient followed, the request message holds the last URL. If it
        // is absent, the input URL is used.
        var finalUrl = response.RequestMessage?.RequestUri?.ToString() ?? url;
        return new HttpProbeResult((int)response.StatusCode, finalUrl);
    }
}
