using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BelroRix.Core.Configuration;

namespace BelroRix.Core.Backend;

/// <summary>
/// Native tray login against the v1 native OIDC endpoints. <c>native/start</c> returns the OIDC
/// authorize URL to open in the system browser; <c>native/exchange</c> trades the handoff for
/// tokens. The registration call then goes through the <b>authenticated</b> device endpoint,
/// re-presenting the session cookies set by the exchange response.
/// </summary>
public sealed class NativeAuthClient : INativeAuthClient
{
    /// <summary>
    /// Called once per request method, so every call gets a fresh handler for its own client.
    /// </summary>
    private readonly Func<HttpMessageHandler> _handlerFactory;

    /// <summary>
    /// <paramref name="handlerFactory"/> builds one handler per <see cref="HttpClient"/>
    /// instance (<see cref="HttpMessageHandler"/> cannot be reused across clients); the default
    /// handler has its cookie container disabled.
    /// </summary>
    public NativeAuthClient(Func<HttpMessageHandler>? handlerFactory = null) =>
        _handlerFactory = handlerFactory ?? (() => new HttpClientHandler { UseCookies = false });

    /// <summary>
    /// Each call builds and disposes its own client, with a 10-second timeout per request.
    /// </summary>
    private HttpClient Create() => new(_handlerFactory()) { Timeout = TimeSpan.FromSeconds(10) };

    public async Task<IReadOnlyList<OidcProvider>> GetProvidersAsync(string baseUrl, CancellationToken ct = default)
    {
        using var http = Create();
        var response = await http.GetAsync(BackendConstants.BuildUrl(baseUrl, "api/v1/auth/providers"), ct);
        var body = await ReadOrThrowAsync(response, ct);
        var parsed = JsonSerializer.Deserialize<OidcProvidersResponse>(body)
            ?? throw new BackendException("Empty/invalid providers response: " + body);
        // A response without a providers field gives an empty list, not an error.
        return parsed.Providers ?? new List<OidcProvider>();
    }

    public async Task<NativeStartResponse> StartAsync(string provider, string baseUrl, CancellationToken ct = default)
    {
        using var http = Create();
        // The provider is escaped so a value containing & or spaces stays a single query
        // parameter.
        var url = BackendConstants.BuildUrl(baseUrl, "api/v1/auth/native/start") +
                  "?provider=" + Uri.EscapeDataString(provider);
        var response = await http.GetAsync(url, ct);
        var body = await ReadOrThrowAsync(response, ct);
        return JsonSerializer.Deserialize<NativeStartResponse>(body)
            ?? throw new BackendException("Empty/invalid native-start response: " + body);
    }

    public async Task<RegisterDeviceResponse> ExchangeAndRegisterAsync(
        string handoff,
        AuthenticatedDeviceRegistrationRequest request,
        string baseUrl,
        CancellationToken ct = default)
    {
        // Exchange and register share one client. The default handler keeps no cookie jar, so the
        // session reaches the register call only through the Cookie header built below.
        using var http = Create();

        // Exchange handoff -> tokens; the backend sets the session cookies on this response.
        using var exchangeContent = new StringContent(JsonSerializer.Serialize(new NativeExchangeRequest(handoff)), Encoding.UTF8, "application/json");
        var exchangeResponse = await http.PostAsync(
            BackendConstants.BuildUrl(baseUrl, "api/v1/auth/native/exchange"), exchangeContent, ct);
        var exchangeBody = await ReadOrThrowAsync(exchangeResponse, ct);
        var exchange = JsonSerializer.Deserialize<NativeExchangeResponse>(exchangeBody)
            ?? throw new BackendException("Empty/invalid exchange response: " + exchangeBody);

        // Lift the Set-Cookie values off the exchange response and re-present them on the
        // register call, together with the CSRF token in X-CSRF-Token.
        var sessionCookies = exchangeResponse.Headers.TryGetValues("Set-Cookie", out var setCookies)
            ? string.Join("; ", setCookies.Select(c => c.Split(';', 2)[0]))
            : null;

        using var registerContent = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        using var registerReq = new HttpRequestMessage(HttpMethod.Post,
            BackendConstants.BuildUrl(baseUrl, "api/v1/devices/register"))
        {
            Content = registerContent,
        };
        // The CSRF token from the exchange body is sent unchanged, alongside the session cookies.
        registerReq.Headers.Add("X-CSRF-Token", exchange.CsrfToken);
        // Each Set-Cookie value is cut down to its name=value pair, so "sid=abc; Path=/; HttpOnly"
        // and "x=1; Secure" become "sid=abc; x=1". The header is omitted when the exchange set no
        // cookie.
        if (sessionCookies is not null) registerReq.Headers.Add("Cookie", sessionCookies);
        var registerResponse = await http.SendAsync(registerReq, ct);
        var registerBody = await ReadOrThrowAsync(registerResponse, ct);
        return JsonSerializer.Deserialize<RegisterDeviceResponse>(registerBody)
            ?? throw new BackendException("Empty/invalid register response: " + registerBody);
    }

    /// <summary>
    /// Any non-success status throws BackendException with the numeric status. The message keeps at
    /// most 300 characters of the body, so a 1,000-character error page becomes its first 300
    /// characters plus "…".
    /// </summary>
    private static async Task<string> ReadOrThrowAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct);
        if (response.IsSuccessStatusCode)
            return body;
        var preview = body.Length <= 300 ? body : body[..300] + "…";
        throw new BackendException($"{(int)response.StatusCode} {response.ReasonPhrase}: {preview}",
            (int)response.StatusCode);
    }
}
