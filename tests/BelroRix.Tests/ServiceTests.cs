using System.Net;
using BelroRix.Core.Agent;
using BelroRix.Core.Backend;
using BelroRix.Ipc;
using BelroRix.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelroRix.Tests;

public class ServiceTests : IDisposable
{
    private const string RegisterReply =
        "{\"url\":\"https://doh.example/q\",\"ident\":\"id-1\",\"device\":\"dev-1\",\"next\":60,\"aux\":\"welcome\"," +
        "\"gatewayIpv4\":\"192.0.2.1\",\"appSettings\":{\"appEnabled\":true,\"toggleDisabled\":false}}";

    private readonly TempDir _dir = new();
    private readonly JsonDeviceIdentityStore _ids;
    private readonly JsonProtectionStateStore _prot;
    private readonly FakeApplier _applier = new();
    private readonly AgentStatusHolder _status = new();
    private readonly AgentWorker _worker;

    public ServiceTests()
    {
        _ids = new JsonDeviceIdentityStore(_dir.Path);
        _prot = new JsonProtectionStateStore(_dir.Path);
        var api = new BackendClient(() => new FakeHandler(r => r.RequestUri!.Host == "backend.test"
            ? FakeHandler.Reply(HttpStatusCode.OK, RegisterReply)
            : FakeHandler.Reply(HttpStatusCode.Forbidden, "{\"error\":\"invalid device code\"}")));
        var sys = new FakeSystemInfo();
        var registrar = new DeviceRegistrar(api, new NativeAuthClient(), sys, _ids, _prot);
        _worker = new AgentWorker(new AgentCoordinator(api, _ids, _applier, sys, _prot, _status), 
            new AutoRegistrar(_ids, registrar, "http://backend.test", new FilePendingRegistrationStore(_dir.Path)),
            registrar, _applier, null, _ids, _prot, sys, _status, "http://backend.test", NullLogger.Instance);
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task The_tray_registers_and_reads_the_status_over_the_pipe()
    {
        using var stop = new CancellationTokenSource();
        var server = IpcServer.RunAsync(_worker.HandleAsync, NullLogger.Instance, stop.Token);
        var client = new IpcClient();

        var refused = await client.SendAsync(new IpcRequest(IpcCommand.Register, "BAD", "http://other.test"));
        Assert.False(refused!.Ok);
        Assert.Contains("invalid device code", refused.Error);

        var statuses = await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => client.SendAsync(new IpcRequest(IpcCommand.Register, "C-1"))));
        Assert.All(statuses, r => Assert.True(r!.Ok));
        var status = (await client.SendAsync(new IpcRequest(IpcCommand.GetStatus)))!.Status!;
        Assert.Equal(new StatusDto("Active", "https://doh.example/q", "welcome", true, new[] { "Ethernet" }, "pc-1",
            "AA-BB-CC-DD-EE-FF", "dev-1", ProtectionEnabled: true), status);

        stop.Cancel();
        await server;
    }

    [Fact]
    public async Task The_toggle_is_refused_with_the_current_status_while_the_administrator_locks_it()
    {
        _ids.Save(new DeviceIdentity("id-1", "dev-1", "http://backend.test", "https://doh.example/q", "aux"));
        _prot.SetPolicy(new AppTogglePolicy(AppEnabled: false, ToggleLocked: true, Seen: true));

        var refused = await _worker.HandleAsync(new IpcRequest(IpcCommand.Enable), default);

        Assert.False(refused.Ok);
        Assert.Equal("Your administrator manages protection on this device; it is off.", refused.Error);
        Assert.Equal((false, true), (refused.Status!.ProtectionEnabled, refused.Status.ToggleLocked));
        Assert.True(_prot.IsProtectionEnabled);

        _prot.SetPolicy(new AppTogglePolicy(true, false, true));
        var paused = await _worker.HandleAsync(new IpcRequest(IpcCommand.Disable), default);
        Assert.True(paused.Ok);
        Assert.Equal(("Inactive", false), (paused.Status!.State, paused.Status.ProtectionEnabled));
    }

    [Fact]
    public async Task Status_shows_the_notice_until_registered_then_the_records_aux()
    {
        _status.Notice = AgentStatusHolder.RevokeNotice;
        Assert.Equal(AgentStatusHolder.RevokeNotice, _worker.Status().AuxMessage);

        _ids.Save(new DeviceIdentity("id-1", "dev-1", "http://backend.test", null, "from backend"));
        Assert.Equal("from backend", _worker.Status().AuxMessage);

        _prot.SetProtectionEnabled(false);
        _prot.SetPolicy(new AppTogglePolicy(AppEnabled: true, ToggleLocked: true, Seen: true));
        Assert.True(_worker.Status().ProtectionEnabled);   // the lock forces the backend's value

        var gone = await _worker.HandleAsync(new IpcRequest(IpcCommand.Deregister), default);
        Assert.Equal((false, "Unregistered", false), (gone.Status!.Registered, gone.Status.State, gone.Status.ToggleLocked));
        Assert.Null(_ids.Load());
        Assert.Equal(1, _applier.Restores);
    }
}
