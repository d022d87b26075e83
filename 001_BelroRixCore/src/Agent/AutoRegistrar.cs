using System.Threading;
using System.Threading.Tasks;

namespace BelroRix.Core.Agent;

/// <summary>
/// Consumes a pre-provisioned token handed over by the installer: if no
/// device identity is bound yet but a token was placed under the pending-token location,
/// auto-register with it, then clear the handoff (token is single-use).
/// Idempotent: returns false (and clears any stale handoff) when already registered.
/// </summary>
public sealed class AutoRegistrar
{
    private readonly IDeviceIdentityStore _store;
    private readonly DeviceRegistrar _registrar;
    private readonly string _backendBaseUrl;
    private readonly IPendingRegistrationStore _pending;

    public AutoRegistrar(
        IDeviceIdentityStore store,
        DeviceRegistrar registrar,
        string backendBaseUrl,
        IPendingRegistrationStore pending)
    {
        _store = store;
        _registrar = registrar;
        _backendBaseUrl = backendBaseUrl;
        _pending = pending;
    }

    public async Task<bool> TryRegisterFromPendingAsync(CancellationToken ct = default)
    {
        // An existing identity wins over any token; clearing here stops a leftover handoff from
        // registering again later.
        if (_store.Load() is not null)
        {
            _pending.Clear(); // device already paired; any handoff is stale
            return false;
        }

        var token = _pending.Read();
        // Blank or whitespace-only content counts as no handoff and is left in place.
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // If registration throws, the clear below is skipped and the token stays for a later
        // retry.
        await _registrar.RegisterAsync(token.Trim(), _backendBaseUrl, ct);
        // Runs only after RegisterAsync completes without throwing.
        _pending.Clear(); // single-use; never re-present a consumed token
        return true;
    }
}
