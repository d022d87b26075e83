/*
 * Sends device registration and check-in requests to a backend as JSON and returns the typed
 * reply, or throws a BackendException. RegisterAsync and CheckAsync serialize their request and
 * both go through PostAsync. PostAsync builds a new HttpClient from the injected handler factory
 * on every call, treats its own timeout as a failure, and flags error bodies that are not JSON as
 * network interception. The records below fix the JSON wire names for the check, sign-in and
 * registration payloads. BackendException.IsAuthError decides from the status code and the message
 * text whether a failure means the device's credentials were rejected.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BelroRix.Core;
using BelroRix.Core.Backend;
using BelroRix.Core.Configuration;

namespace BelroRix.Core.Backend;

/// <summary>
/// The device endpoints: registration by code and the periodic check-in. Built like
/// <see cref="NativeAuthClient"/>: one client per call from the handler factory, 10-second timeout.
/// </summary>
public sealed class BackendClient : IApiClient
{
    private readonly Func<HttpMessageHandler> _handlerFactory;

    /// <summary>
    /// With no factory given, each call gets a new HttpClientHandler.
    /// </summary>
    public BackendClient(Func<HttpMessageHandler>? handlerFactory = null) =>
        _handlerFactory = handlerFactory ?? (() => new HttpClientHandler());

    public Task<RegisterDeviceResponse> RegisterAsync(DeviceRegistrationRequest request, string baseUrl, CancellationToken ct = default)
        => PostAsync<RegisterDeviceResponse>("api/v1/devices/register", JsonSerializer.Serialize(request), baseUrl, ct);

    public Task<DeviceCheckResponse> CheckAsync(DeviceCheckRequest request, string baseUrl, CancellationToken ct = default)
        => PostAsync<DeviceCheckResponse>("api/v1/devices/check", JsonSerializer.Serialize(request), baseUrl, ct);

    private async Task<T> PostAsync<T>(string path, string json, string baseUrl, CancellationToken ct)
    {
        // This HttpClient constructor disposes the handler along with the client, so the factory
        // must return a new handler on every call rather than a shared one.
        using var http = new HttpClient(_handlerFactory()) { Timeout = TimeSpan.FromSeconds(10) };
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try
        {
            // Only the client's timeout is wrapped. A cancellation the caller requested propagates
            // unchanged, and other send errors such as HttpRequestException escape unwrapped.
            response = await http.PostAsync(BackendConstants.BuildUrl(baseUrl, path), content, ct);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // The client's own timeout is a failed call, not the caller's cancellation.
            throw new BackendException("Backend request timed out", null, ex);
        }
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                // A 500-character body becomes its first 300 characters plus an ellipsis. A body
                // of 300 characters or fewer is kept whole.
                var preview = body.Length <= 300 ? body : body[..300] + "…";
                // An error page that is not JSON came from something between us and the backend
                // (captive portal, proxy), so its 401/403 says nothing about this device.
                throw new BackendException($"{(int)response.StatusCode} {response.ReasonPhrase}: {preview}",
                    (int)response.StatusCode, isNetworkInterception: !IsJson(body));
            }
            // A body of literal null deserializes to null and ends here. Malformed JSON instead
            // throws JsonException from the deserializer, not BackendException.
            return JsonSerializer.Deserialize<T>(body)
                ?? throw new BackendException("Empty/invalid response: " + body);
        }
    }

    /// <summary>
    /// An empty body fails to parse and returns false, so an empty error response is also flagged
    /// as interception.
    /// </summary>
    private static bool IsJson(string body)
    {
        try
        {
            using var _ = JsonDocument.Parse(body);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

public record DeviceCheckResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("next")] long Next,
    [property: System.Text.Json.Serialization.JsonPropertyName("url")] string Url,
    [property: System.Text.Json.Serialization.JsonPropertyName("aux")] string Aux,
    [property: System.Text.Json.Serialization.JsonPropertyName("gatewayIpv4")] string? GatewayIpv4 = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("gatewayIpv6")] string? GatewayIpv6 = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("appSettings")] AppToggleState? AppSettings = null
);

public record OidcProvider(
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("displayName")] string DisplayName,
    [property: System.Text.Json.Serialization.JsonPropertyName("iconUrl")] string? IconUrl = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("order")] int? Order = null
);

public record OidcProvidersResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("providers")] List<OidcProvider> Providers
);

public record NativeStartResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("authUrl")] string AuthUrl,
    [property: System.Text.Json.Serialization.JsonPropertyName("state")] string State
);

public record NativeExchangeRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("handoff")] string Handoff
);

public record NativeExchangeResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("userId")] string UserId,
    [property: System.Text.Json.Serialization.JsonPropertyName("provider")] string Provider,
    [property: System.Text.Json.Serialization.JsonPropertyName("csrfToken")] string CsrfToken
);

/// <summary>
/// The MAC address uses the hyphenated wire name "mac-address", unlike the camelCase names
/// elsewhere.
/// </summary>
public record AuthenticatedDeviceRegistrationRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("device")] string Device,
    [property: System.Text.Json.Serialization.JsonPropertyName("hostname")] string Hostname,
    [property: System.Text.Json.Serialization.JsonPropertyName("mac-address")] string MacAddress,
    [property: System.Text.Json.Serialization.JsonPropertyName("osVersion")] string OsVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("agentVersion")] string AgentVersion
);

public sealed class BackendException : Exception
{
    /// <summary>
    /// Null for timeouts and null replies, which are thrown without a status.
    /// </summary>
    public int? StatusCode { get; }
    public bool IsNetworkInterception { get; }

    public BackendException(string message, int? statusCode = null, Exception? inner = null, bool isNetworkInterception = false)
        : base(message, inner)
    {
        StatusCode = statusCode;
        IsNetworkInterception = isNetworkInterception;
    }

    /// <summary>
    /// Interception is checked first, so a 401 with a non-JSON body is not an auth error. Otherwise
    /// the message is searched in lower case, and it carries the status line and body preview. A
    /// 500 whose JSON body says "Device revoked" therefore counts, while the timeout message never
    /// matches.
    /// </summary>
    public bool IsAuthError
    {
        get
        {
            if (IsNetworkInterception) return false; // it's a local network failure, not a token failure
            if (StatusCode is 401 or 403) return true;
            var m = Message.ToLowerInvariant();
            return m.Contains("invalid ident")
                || m.Contains("invalid device")
                || m.Contains("device code")
                || m.Contains("device check failed")
                || m.Contains("not authorized")
                || m.Contains("device revoked");
        }
    }
}
