using BelroRix.Core.Backend;

namespace BelroRix.Core.Agent;

/// <summary>Result of one check-in tick.</summary>
public readonly record struct CheckInResult(bool Revoked, string? AuxMessage, TimeSpan NextInterval);

/// <summary>
/// Drives the agent state machine using the registered abstractions — checkin, store and parse,
/// available platforms, and application — with no platform code.
/// </summary>
public sealed class AgentCoordinator
{
    private readonly IApiClient _api;
    private readonly IDeviceIdentityStore _store;
    private readonly IProtectionApplier _prot;
    private readonly ISystemInfoProvider _sys;
    private readonly IProtectionStateStore _protState;
    private readonly AgentStatusHolder? _status;
    private readonly Action<string>? _log;
    // Mutex on each public entry point for the whole method body: CheckInAsync writes the shared
    // device record and ApplyProtectionAsync owns the proxy/DNS setup/teardown, so concurrent
    // callers are serialized instead of the last writer winning.
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    /// <summary>
    /// This gate is separate from _applyGate, so a check-in and a protection pass can overlap; only
    /// a revocation also takes _applyGate, so it never lands in the middle of a pass.
    /// </summary>
    private readonly SemaphoreSlim _checkInGate = new(1, 1);

    /// <summary>
    /// How many consecutive empty verdicts (no usable adapter) we hold protection through,
    /// while Wi-Fi may still be down/associating on a cold boot with auto-login — after
    /// which we revert to plain Offline.
    /// </summary>
    private const int EmptyEvaluationsBeforeBackOff = 2;
    private int _emptyEvaluationStreak;

    /// <summary>
    /// How many consecutive failed reachability checks of the DoH upstream before we fail
    /// OPEN — restore OS DNS and report it — instead of leaving DNS pointed at a dead server.
    /// Reset on any successful check, a captive-portal verdict or when protection is toggled off.
    /// </summary>
    private const int UnreachableChecksBeforeFailOpen = 2;
    private int _unreachableStreak;

    public AgentCoordinator(
        IApiClient api,
        IDeviceIdentityStore store,
        IProtectionApplier prot,
        ISystemInfoProvider sys,
        IProtectionStateStore protState,
        AgentStatusHolder? status = null,
        Action<string>? log = null)
    {
        _api = api;
        _store = store;
        _prot = prot;
        _sys = sys;
        _protState = protState;
        _status = status;
        _log = log;
    }

    /// <summary>
    /// ConnectionIssue is always overwritten, so passing null clears an issue left by an earlier
    /// pass.
    /// </summary>
    private AgentState WithIssue(AgentState state, string? issue)
    {
        if (_status is not null) _status.ConnectionIssue = issue;
        _log?.Invoke($"decide -> {state}{(issue is null ? "" : $" ({issue})")}");
        return state;
    }

    /// <summary>One check-in tick: POST checkin, save the new DoH URL.</summary>
    public async Task<CheckInResult> CheckInAsync(CancellationToken ct = default)
    {
        await _checkInGate.WaitAsync(ct);
        try
        {
            return await CheckInLockedAsync(ct);
        }
        finally
        {
            _checkInGate.Release();
        }
    }

    private async Task<CheckInResult> CheckInLockedAsync(CancellationToken ct)
    {
        var info = _store.Load();
        // Without a stored identity there is nothing to send. Retry at the shortest interval,
        // without reporting revocation.
        if (info is null)
            return new CheckInResult(false, null, CheckinScheduler.Min);

        var req = new DeviceCheckRequest(info.Ident, info.Device, _sys.Hostname, _sys.MacAddress, _sys.OsVersion, _sys.AgentVersion);
        try
        {
            var resp = await _api.CheckAsync(req, info.RegistrationServerUrl, ct);
            // A blank URL in the reply keeps the stored DoH URL, so an empty field never unassigns
            // the server. Aux and both gateway addresses are replaced as sent, even when null.
            var newUrl = string.IsNullOrWhiteSpace(resp.Url) ? info.DohUrl : resp.Url;
            _store.Save(info with { DohUrl = newUrl, Aux = resp.Aux, GatewayIpv4 = resp.GatewayIpv4, GatewayIpv6 = resp.GatewayIpv6 });

            // App-settings policy rides the checkin envelope (absent = legacy server, keep
            // the last known policy).
            var daemon = resp.AppSettings;
            if (daemon is not null)
            {
                var (newPolicy, adopt) = AppTogglePolicyReconciler.Reconcile(
                    _protState.Policy, daemon, false);
                _protState.SetPolicy(newPolicy);
                if (adopt is { } flip)
                    _protState.SetProtectionEnabled(flip);
                _log?.Invoke($"policy: appEnabled={newPolicy.AppEnabled} locked={newPolicy.ToggleLocked}" +
                             (adopt is null ? "" : $" adopted local={adopt}"));
            }
            return new CheckInResult(false, resp.Aux, CheckinScheduler.IntervalFromNext(resp.Next));
        }
        catch (BackendException ex) when (ex.IsAuthError)
        {
            // An auth error means the device was revoked. DNS is restored before the identity is
            // cleared, and the policy is reset to its unseen default. A running pass finishes first,
            // so it cannot apply protection again after the restore.
            await _applyGate.WaitAsync(ct);
            try
            {
                await _prot.RestoreAllAsync(ct);
                _store.Clear();
                _protState.SetPolicy(AppTogglePolicy.None);
            }
            finally
            {
                _applyGate.Release();
            }
            return new CheckInResult(true, null, CheckinScheduler.Min);
        }
        catch (OperationCanceledException)
        {
            throw;                                // host is shutting down — don't record a failure
        }
        catch (Exception)
        {
            // Any other failure leaves the stored state untouched and retries at the shortest
            // interval.
            return new CheckInResult(false, null, CheckinScheduler.Min);
        }
    }

    /// <summary>Converge protection state: Active, Inactive, Offline or Unregistered.</summary>
    public async Task<AgentState> ApplyProtectionAsync(CancellationToken ct = default)
    {
        await _applyGate.WaitAsync(ct);
        try
        {
            return await ApplyProtectionLockedAsync(ct);
        }
        finally
        {
            _applyGate.Release();
        }
    }

    private async Task<AgentState> ApplyProtectionLockedAsync(CancellationToken ct)
    {
        var info = _store.Load();
        if (info is null)
            return WithIssue(AgentState.Unregistered, null);

        // Effectiveness flows through AppTogglePolicyReconciler.Effective.
        if (!AppTogglePolicyReconciler.Effective(_protState.IsProtectionEnabled, _protState.Policy))
        {
            // Toggled off: revert to plain OS DNS and stop all monitoring.
            _emptyEvaluationStreak = 0;
            _unreachableStreak = 0;
            await _prot.RestoreAllAsync(ct);
            return WithIssue(AgentState.Inactive, null);
        }

        var eval = await _prot.EvaluateInterfacesToProtectAsync(ct);
        var interfaces = eval.ToProtect;
        _log?.Invoke($"decide: toProtect=[{string.Join(",", interfaces)}] anyInternal={eval.AnyInternalNetwork}");

        if (interfaces.Count == 0)
        {
            // No usable route right NOW. On a cold boot with auto-login the daemon can start
            // before Wi-Fi is up/associated, and an empty verdict is indistinguishable from a
            // genuine lid-closed/offline — so don't tear protection down on the first empty
            // verdict while adapters are still coming up. Hold what we have for a couple of
            // ticks; if it stays empty, restore OS DNS and back off to plain Offline.
            if (_prot.ManagedInterfaces.Count > 0 && ++_emptyEvaluationStreak < EmptyEvaluationsBeforeBackOff)
            {
                // With the limit at 2, only the first empty verdict is held (streak 1 < 2). When
                // nothing is managed, the && short-circuits and the streak never advances.
                _log?.Invoke($"decide: holding protection through empty verdict " +
                             $"(streak {_emptyEvaluationStreak}/{EmptyEvaluationsBeforeBackOff}, managed=[{string.Join(",", _prot.ManagedInterfaces)}])");
                return WithIssue(AgentState.Active, null);
            }

            // Reached on the second empty verdict in a row, or at once when no interface is
            // managed.
            _emptyEvaluationStreak = 0;
            await _prot.RestoreAllAsync(ct);
            return eval.AnyInternalNetwork
                ? WithIssue(AgentState.InternalNetwork, null)
                : WithIssue(AgentState.Offline, null);
        }

        _emptyEvaluationStreak = 0;

        // The captive-portal check runs only once at least one interface is usable.
        var captive = await _prot.IsCaptivePortalAsync(ct);
        _log?.Invoke($"decide: captive={captive}");
        if (captive)
        {
            // The streak is reset so that probe failures from before the portal do not carry over
            // toward fail-open after sign-in.
            _unreachableStreak = 0;
            await _prot.RestoreAllAsync(ct);
            return WithIssue(AgentState.Inactive,
                "Captive portal detected — sign in to the Wi-Fi/network, then DoH resumes.");
        }

        // A captive portal is reported ahead of a missing DoH assignment.
        if (string.IsNullOrWhiteSpace(info.DohUrl))
        {
            await _prot.RestoreAllAsync(ct);
            return WithIssue(AgentState.AwaitingAssignment,
                "Registered, but no DoH server assigned yet — contact your admin.");
        }

        // Pin the gateway addresses to dial: IPv4 when known, IPv6 only when we hold a
        // global IPv6 route.
        var pinned = new List<string>();
        if (!string.IsNullOrWhiteSpace(info.GatewayIpv4)) pinned.Add(info.GatewayIpv4!);
        // Without a global IPv6 route the IPv6 gateway is left out even when it is known, so
        // pinned may end up empty.
        if (!string.IsNullOrWhiteSpace(info.GatewayIpv6) && _prot.HasGlobalIpv6()) pinned.Add(info.GatewayIpv6!);
        _log?.Invoke($"decide: dohUrl={info.DohUrl} pinned=[{string.Join(",", pinned)}] " +
                     $"hasGlobalV6={_prot.HasGlobalIpv6()} gwV6={(string.IsNullOrWhiteSpace(info.GatewayIpv6) ? "-" : info.GatewayIpv6)}");
        bool ready;
        try
        {
            ready = await _prot.EnsureProxyReadyAsync(info.DohUrl, pinned, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates from here, and no DNS restore happens on this path.
            throw;
        }
        catch
        {
            ready = false;                        // dead-server class error — back off below
        }
        _log?.Invoke($"decide: proxyReady={ready}{(ready ? "" : " err=" + _prot.LastReadinessError)}");

        // Fail-open on real offline: the readiness check doesn't prove the DoH upstream itself
        // is reachable, so probe its port as well. After enough consecutive failures, fall
        // back to OS DNS and report it.
        string? unreachableIssue = null;
        if (ready)
        {
            // Uri.Port falls back to the scheme default when no explicit port is given.
            var port = Uri.TryCreate(info.DohUrl, UriKind.Absolute, out var du) ? du.Port : 443;
            bool reachable;
            try { reachable = await _prot.IsUpstreamReachableAsync(port, ct); }
            catch (OperationCanceledException) { throw; }
            catch { reachable = true; }             // malformed URL etc. — never trip on our own bug
            // This logs the value the streak will have after this check, before the counter is
            // updated.
            _log?.Invoke($"decide: upstreamReachable={reachable} port={port} unreachableStreak={(reachable ? 0 : _unreachableStreak + 1)}");
            if (reachable)
            {
                _unreachableStreak = 0;
            }
            else
            {
                _unreachableStreak++;
                // With the limit at 2, the first unreachable probe still goes on to ProtectAsync.
                // Only the second failure in a row fails open.
                if (_unreachableStreak >= UnreachableChecksBeforeFailOpen)
                {
                    // Treat like failed readiness: the existing back-off below restores OS
                    // DNS and reports; the next successful probe self-heals the streak.
                    ready = false;
                    unreachableIssue = "Can't reach the DoH server (no IPv4/IPv6 route) — " +
                                       "using your network's DNS for now; protection resumes " +
                                       "automatically when it's reachable.";
                }
            }
        }

        if (!ready)
        {
            await _prot.RestoreAllAsync(ct);
            // Message priority: the unreachable notice first, then the applier's own readiness
            // error, then the generic text.
            return WithIssue(AgentState.Inactive,
                unreachableIssue ?? _prot.LastReadinessError ?? "Can't reach the DoH server — check your internet connection.");
        }

        try
        {
            await _prot.ProtectAsync(interfaces, ct);
            return WithIssue(AgentState.Active, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log?.Invoke("decide: protect FAILED: " + ex.Message);
            // A failed apply restores OS DNS and reports Inactive, never Active.
            await _prot.RestoreAllAsync(ct);
            return WithIssue(AgentState.Inactive, "Failed to apply DNS settings to the network adapter.");
        }
    }
}
