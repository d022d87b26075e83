using BelroRix.Core.Backend;

namespace BelroRix.Core.Agent;

/// <summary>
/// Registers this device with the backend, by registration code or by a sign-in hand-off, then
/// stores the device record and seeds the toggle policy from the reply. Errors propagate.
/// </summary>
public sealed class DeviceRegistrar
{
    private readonly IApiClient _api;
    private readonly INativeAuthClient _auth;
    private readonly ISystemInfoProvider _sys;
    private readonly IDeviceIdentityStore _store;
    private readonly IProtectionStateStore _protState;

    public DeviceRegistrar(IApiClient api, INativeAuthClient auth, ISystemInfoProvider sys,
        IDeviceIdentityStore store, IProtectionStateStore protState)
    {
        _api = api;
        _auth = auth;
        _sys = sys;
        _store = store;
        _protState = protState;
    }

    public async Task RegisterAsync(string code, string backendBaseUrl, CancellationToken ct = default)
    {
        var req = new DeviceRegistrationRequest(code, NewDeviceId(), _sys.Hostname, _sys.MacAddress, _sys.OsVersion, _sys.AgentVersion);
        Adopt(await _api.RegisterAsync(req, backendBaseUrl, ct), backendBaseUrl);
    }

    public async Task RegisterWithHandoffAsync(string handoff, string backendBaseUrl, CancellationToken ct = default)
    {
        var req = new AuthenticatedDeviceRegistrationRequest(NewDeviceId(), _sys.Hostname, _sys.MacAddress, _sys.OsVersion, _sys.AgentVersion);
        Adopt(await _auth.ExchangeAndRegisterAsync(handoff, req, backendBaseUrl, ct), backendBaseUrl);
    }

    private static string NewDeviceId() => Guid.NewGuid().ToString();

    private void Adopt(RegisterDeviceResponse resp, string backendBaseUrl)
    {
        _store.Save(new DeviceIdentity(resp.Ident, resp.Device, backendBaseUrl, resp.Url, resp.Aux, resp.GatewayIpv4, resp.GatewayIpv6));
        AppTogglePolicyReconciler.SeedFromRegistration(_protState, resp.AppSettings);
    }
}
