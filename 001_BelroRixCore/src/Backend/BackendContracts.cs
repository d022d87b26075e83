namespace BelroRix.Core.Backend;

/// <summary>The device endpoints of the backend, each against the given server base URL.</summary>
public interface IApiClient
{
    Task<RegisterDeviceResponse> RegisterAsync(DeviceRegistrationRequest request, string baseUrl, CancellationToken ct = default);
    Task<DeviceCheckResponse> CheckAsync(DeviceCheckRequest request, string baseUrl, CancellationToken ct = default);
}

/// <summary>Sign-in through the backend's native OIDC endpoints.</summary>
public interface INativeAuthClient
{
    Task<IReadOnlyList<OidcProvider>> GetProvidersAsync(string baseUrl, CancellationToken ct = default);
    Task<NativeStartResponse> StartAsync(string provider, string baseUrl, CancellationToken ct = default);
    Task<RegisterDeviceResponse> ExchangeAndRegisterAsync(string handoff, AuthenticatedDeviceRegistrationRequest request,
        string baseUrl, CancellationToken ct = default);
}
