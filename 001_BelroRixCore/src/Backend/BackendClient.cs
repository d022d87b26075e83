using System.Net.Http;
using System.Text.Json;
using BelroRix.Core;
using BelroRix.Core.Backend;

namespace BelroRix.Core.Backend;

/// <summary>
/// The gateway and appSettings fields take their null defaults when the reply omits them.
/// </summary>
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
/// The JSON names are the wire contract; "mac-address" is hyphenated unlike the camelCase fields,
/// so renaming it changes what the service receives.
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
    public int? StatusCode { get; }
    public bool IsNetworkInterception { get; }

    /// <summary>
    /// StatusCode stays null when the failure produced no HTTP status.
    /// </summary>
    public BackendException(string message, int? statusCode = null, Exception? inner = null, bool isNetworkInterception = false)
        : base(message, inner)
    {
        StatusCode = statusCode;
        IsNetworkInterception = isNetworkInterception;
    }

    public bool IsAuthError
    {
        get
        {
            // Interception is checked before the status code, so a 401 or 403 that came from local
            // network interference is never reported as a sign-in failure.
            if (IsNetworkInterception) return false; // it's a local network failure, not a token failure
            if (StatusCode is 401 or 403) return true;
            var m = Message.ToLowerInvariant();
            // Matching is case-insensitive and by substring, so any message containing one of
            // these phrases counts as an auth error even when StatusCode is null.
            return m.Contains("invalid ident")
                || m.Contains("invalid device")
                || m.Contains("device code")
                || m.Contains("device check failed")
                || m.Contains("not authorized")
                || m.Contains("device revoked");
        }
    }
}
