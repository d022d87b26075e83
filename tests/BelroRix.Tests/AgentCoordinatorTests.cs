/*
 * Drives AgentCoordinator against JSON identity and protection stores in a temporary directory, a
 * FakeApplier and a fake HTTP handler. The handler's reply comes from the swappable _backend
 * delegate. Check-in tests cover revocation, merging a reply into the stored identity, and when
 * the backend's app settings override the local toggle. ApplyProtectionAsync tests cover the state
 * chosen and the connection issue reported: once verdicts are held a round, and once captive
 * portals, missing assignments and failures are reported.
 */
using System.Net;
using BelroRix.Core.Agent;
using BelroRix.Core.Backend;

namespace BelroRix.Tests;

public class AgentCoordinatorTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own directory, deleted in
    /// Dispose, and no stored state leaks between tests.
    /// </summary>
    private readonly TempDir _dir = new();
    private readonly JsonDeviceIdentityStore _ids;
    private readonly JsonProtectionStateStore _prot;
    private readonly FakeApplier _applier = new();
    private readonly AgentStatusHolder _status = new();
    /// <summary>
    /// By default the backend answers 200 with an empty JSON object.
    /// </summary>
    private Func<HttpRequestMessage, HttpResponseMessage> _backend = _ => FakeHandler.Reply(HttpStatusCode.OK, "{}");

    public AgentCoordinatorTests()
    {
        _ids = new JsonDeviceIdentityStore(_dir.Path);
        _prot = new JsonProtectionStateStore(_dir.Path);
    }

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Each call builds a new coordinator over the same stores, applier and status; the handler
    /// reads _backend when a request is made, so a later CheckReplies also changes what an existing
    /// coordinator sees.
    /// </summary>
    private AgentCoordinator Coordinator() =>
        new(new BackendClient(() => new FakeHandler(r => _backend(r))), _ids, _applier, new FakeSystemInfo(), _prot, _status);

    private void Registered(string? dohUrl = "https://doh.example/q") =>
        _ids.Save(new DeviceIdentity("id-1", "dev-1", "http://backend.test", dohUrl, "old aux", "192.0.2.1"));

    private void CheckReplies(string json) => _backend = _ => FakeHandler.Reply(HttpStatusCode.OK, json);

    [Fact]
    public async Task CheckIn_on_revocation_restores_dns_clears_the_record_and_resets_the_policy()
    {
        Registered();
        _prot.SetPolicy(new AppTogglePolicy(true, true, true));
        _backend = _ => FakeHandler.Reply(HttpStatusCode.Forbidden, "{\"error\":\"device revoked\"}");

        var result = await Coordinator().CheckInAsync();

        // Revocation yields Revoked true, no aux text, and the next check-in at the scheduler's
        // minimum interval.
        Assert.Equal(new CheckInResult(true, null, CheckinScheduler.Min), result);
        Assert.Null(_ids.Load());
        Assert.Equal(1, _applier.Restores);
        Assert.Equal(AppTogglePolicy.None, _prot.Policy);

        // A portal's HTML 403 is no revocation: the record stays.
        Registered();
        _backend = _ => FakeHandler.Reply(HttpStatusCode.Forbidden, "<html>login</html>", "text/html");
        Assert.False((await Coordinator().CheckInAsync()).Revoked);
        Assert.NotNull(_ids.Load());
    }

    [Fact]
    public async Task CheckIn_keeps_the_stored_url_when_the_reply_is_blank_and_replaces_the_rest()
    {
        Registered();
        CheckReplies("{\"next\":7200,\"url\":\" \",\"aux\":\"new aux\",\"gatewayIpv6\":\"2001:db8::1\"}");

        var result = await Coordinator().CheckInAsync();

        Assert.Equal(new CheckInResult(false, "new aux", CheckinScheduler.Max), result);
        Assert.Equal(new DeviceIdentity("id-1", "dev-1", "http://backend.test", "https://doh.example/q", "new aux", null, "2001:db8::1"), _ids.Load());

        // A non-blank url replaces the stored one.
        CheckReplies("{\"next\":60,\"url\":\"https://new.example/q\",\"aux\":\"\"}");
        await Coordinator().CheckInAsync();
        Assert.Equal("https://new.example/q", _ids.Load()!.DohUrl);
    }

    [Fact]
    public async Task CheckIn_adopts_a_changed_backend_value_but_never_the_first_or_an_unchanged_one()
    {
        Registered();
        _prot.SetProtectionEnabled(false);
        CheckReplies("{\"next\":60,\"url\":\"\",\"aux\":\"\",\"appSettings\":{\"appEnabled\":true,\"toggleDisabled\":false}}");
        // One coordinator is kept across these check-ins, because whether a value is adopted
        // depends on the value seen before.
        var coordinator = Coordinator();

        await coordinator.CheckInAsync();                      // first policy seen: the local choice stays
        Assert.Equal((false, new AppTogglePolicy(true, false, true)), (_prot.IsProtectionEnabled, _prot.Policy));
        await coordinator.CheckInAsync();                      // unchanged: still the local choice
        Assert.False(_prot.IsProtectionEnabled);

        CheckReplies("{\"next\":60,\"url\":\"\",\"aux\":\"\",\"appSettings\":{\"appEnabled\":false,\"toggleDisabled\":true}}");
        // The local choice is switched on first, so adopting the changed appEnabled false shows up
        // as protection turning off.
        _prot.SetProtectionEnabled(true);
        await coordinator.CheckInAsync();                      // changed: adopted, and locked
        Assert.Equal((false, new AppTogglePolicy(false, true, true)), (_prot.IsProtectionEnabled, _prot.Policy));

        CheckReplies("{\"next\":60,\"url\":\"\",\"aux\":\"\"}");  // a reply without appSettings keeps the policy
        await coordinator.CheckInAsync();
        Assert.Equal(new AppTogglePolicy(false, true, true), _prot.Policy);
    }

    [Fact]
    public async Task Unregistered_and_toggled_off_devices_are_not_protected()
    {
        Registered();
        var coordinator = Coordinator();
        _prot.SetProtectionEnabled(false);
        // A toggled-off device reports Inactive and has its DNS restored once.
        Assert.Equal(AgentState.Inactive, await coordinator.ApplyProtectionAsync());
        Assert.Equal(1, _applier.Restores);

        _ids.Clear();
        Assert.Equal(AgentState.Unregistered, await coordinator.ApplyProtectionAsync());
        // Being unregistered is not reported as a connection issue.
        Assert.Null(_status.ConnectionIssue);
    }

    [Fact]
    public async Task One_empty_verdict_is_held_the_second_goes_offline_or_internal()
    {
        Registered();
        var coordinator = Coordinator();
        Assert.Equal(AgentState.Active, await coordinator.ApplyProtectionAsync());
        // With no interfaces the verdict is empty: the first empty verdict keeps Active without
        // restoring, and the second gives Offline and restores once.
        _applier.Interfaces.Clear();
        Assert.Equal(AgentState.Active, await coordinator.ApplyProtectionAsync());
        Assert.Equal(0, _applier.Restores);
        Assert.Equal(AgentState.Offline, await coordinator.ApplyProtectionAsync());
        Assert.Equal(1, _applier.Restores);

        _applier.AnyInternal = true;                      // nothing managed: no hold
        Assert.Equal(AgentState.InternalNetwork, await coordinator.ApplyProtectionAsync());
    }

    [Fact]
    public async Task A_captive_portal_comes_before_a_missing_assignment()
    {
        Registered();
        var coordinator = Coordinator();
        _ids.Save(_ids.Load()! with { DohUrl = "" });
        _applier.Captive = true;
        // The captive portal is reported as Inactive even though the blank DohUrl would otherwise
        // give AwaitingAssignment.
        Assert.Equal(AgentState.Inactive, await coordinator.ApplyProtectionAsync());
        Assert.StartsWith("Captive portal detected", _status.ConnectionIssue);

        _applier.Captive = false;
        Assert.Equal(AgentState.AwaitingAssignment, await coordinator.ApplyProtectionAsync());
        Assert.StartsWith("Registered, but no DoH server assigned", _status.ConnectionIssue);
    }

    [Fact]
    public async Task Protection_fails_open_on_the_second_unreachable_probe_and_on_a_failed_apply()
    {
        Registered();
        var coordinator = Coordinator();
        // The first unreachable probe is held as Active; the second fails open to Inactive, and no
        // adapter stays managed.
        _applier.Reachable = false;
        Assert.Equal(AgentState.Active, await coordinator.ApplyProtectionAsync());
        Assert.Equal(AgentState.Inactive, await coordinator.ApplyProtectionAsync());
        Assert.StartsWith("Can't reach the DoH server (no IPv4/IPv6 route)", _status.ConnectionIssue);
        Assert.Empty(_applier.Managed);

        _applier.Reachable = true;
        _applier.Ready = false;
        _applier.ReadinessError = "DoH server misconfigured";
        // The applier's readiness error is passed through as the connection issue word for word.
        Assert.Equal(AgentState.Inactive, await coordinator.ApplyProtectionAsync());
        Assert.Equal("DoH server misconfigured", _status.ConnectionIssue);

        _applier.Ready = true;
        _applier.ProtectThrows = true;
        // An exception from applying protection is reported with a fixed message rather than the
        // exception's own.
        Assert.Equal(AgentState.Inactive, await coordinator.ApplyProtectionAsync());
        Assert.Equal("Failed to apply DNS settings to the network adapter.", _status.ConnectionIssue);
    }
}
