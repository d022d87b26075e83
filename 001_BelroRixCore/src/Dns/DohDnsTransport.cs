using System.Net.Http.Headers;

namespace BelroRix.Core.Dns;

/// <summary>
/// RFC 8484 wire-format DoH — the same transport a DoH browser uses.
///
/// <para>The <c>server</c>/<c>port</c> parameters are ignored deliberately: the
/// target is the URL given at construction, POSTed verbatim (no path is
/// guessed or appended).</para>
/// </summary>
public sealed class DohDnsTransport : IDnsTransport
{
    private readonly Uri _endpoint;
    private readonly HttpClient _http;

    public DohDnsTransport(Uri endpoint, Func<HttpMessageHandler>? handlerFactory = null)
    {
        _endpoint = endpoint;
        // Each instance owns its own client and handler, so connections are not shared across
        // transports.
        _http = handlerFactory is null ? new HttpClient() : new HttpClient(handlerFactory());
        // Per-request timeout is authoritative; never accrue straggled DNS.
        _http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
    }

    public byte[] Exchange(byte[] query, string server, int port, TimeSpan timeout)
    {
        // One token covers send and body read, so the timeout bounds the whole exchange.
        using var cts = new CancellationTokenSource(timeout);

        var req = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new ByteArrayContent(query),
            // HTTP/2 or higher; RequestVersionOrHigher keeps the client from
            // silently falling back to HTTP/1.1.
            Version = System.Net.HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrHigher,
        };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");

        try
        {
            // Blocks the calling thread; ConfigureAwait(false) inside keeps this from deadlocking
            // on a single-threaded synchronization context.
            return ExchangeAsync(req, cts.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException e)
        {
            // Any cancellation, including a handler one, surfaces as a timeout; HTTP errors from
            // EnsureSuccessStatusCode propagate unchanged.
            throw new TimeoutException("DoH query timed out", e);
        }
    }

    private async Task<byte[]> ExchangeAsync(HttpRequestMessage req, CancellationToken ct)
    {
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }
}
