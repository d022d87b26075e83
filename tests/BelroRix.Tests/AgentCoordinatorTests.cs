using System.Net;
using BelroRix.Core.Agent;
using BelroRix.Core.Backend;

namespace BelroRix.Tests;

public class AgentCoordinatorTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly JsonDeviceIdentityStore _ids;
    private readonly JsonProtectionStateStore _prot;
    private readonly FakeApplier _applier = new();
    private readonly AgentStatusHolder _status = new();
    private Func<HttpRequestMessage, HttpResponseMessage> _backend = _ => FakeHandler.Reply(HttpStatusCode.OK, "{}");

    public AgentCoordinatorTests()
    {
        _ids = new JsonDeviceIdentityStore(_dir.Path);
        _prot = new JsonProtectionStateStore(_dir.Path);
    }

    public void Dispose() => _dir.Dispose();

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
        var coordinator = Coordinator();

        await coordinator.CheckInAsync();                      // first policy seen: the local choice stays
        Assert.Equal((false, new AppTogglePolicy(true, false, true)), (_prot.IsProtectionEnabled, _prot.Policy));
        await coordinator.CheckInAsync();                      // unchanged: still the local choice
        Assert.False(_prot.IsProtectionEnabled);

        CheckReplies("{\"next\":60,\"url\":\"\",\"aux\":\"\",\"appSettings\":{\"appEnabled\":false,\"toggleDisabled\":true}}");
        _prot.SetProtectionEnabled(true);
        await coordinator.CheckInAsync();                      // changed: adopted, and locked
        Assert.Equal((false, new AppTogglePolicy(false, true, true)), (_prot.IsProtectionEnabled, _prot.Policy));

        CheckReplies("{\"next\":60,\"url\":\"\",\"aux\":\"\"}");  // a reply without appSettings keeps the policy
        await coordinator.CheckInAsync();
        Assert.Equal(new AppTogglePolicy(false, true, true), _prot.Policy);
    }
}
