/*
 * Drives the service end to end against temporary JSON stores and a fake HTTP handler, with no
 * real network or system DNS. Each test builds one AgentWorker whose coordinator, registrars and
 * status holder share the same identity store, protection store, applier and status holder, so a
 * test can seed state there, send IPC requests and then inspect the stores directly. The tests
 * cover IPC round trips, toggle policy, notices, refresh, installer token pickup and the install
 * and uninstall entry point.
 */
using System.Net;
using BelroRix.Core.Agent;
using BelroRix.Core.Backend;
using BelroRix.Core.Dns;
using BelroRix.Core.Extension;
using BelroRix.Ipc;
using BelroRix.Service;
using BelroRix.Stubs;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelroRix.Tests;

public class ServiceTests : IDisposable
{
    /// <summary>
    /// Canned backend body; tests compare against its url, aux and device values after registration
    /// or refresh.
    /// </summary>
    private const string RegisterReply =
        "{\"url\":\"https://doh.example/q\",\"ident\":\"id-1\",\"device\":\"dev-1\",\"next\":60,\"aux\":\"welcome\"," +
        "\"gatewayIpv4\":\"192.0.2.1\",\"appSettings\":{\"appEnabled\":true,\"toggleDisabled\":false}}";

    /// <summary>
    /// xUnit creates a new instance per test, so every test gets its own empty directory, which
    /// Dispose deletes.
    /// </summary>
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
        // Routing is by host only: any request to backend.test succeeds with RegisterReply, and
        // any other host gets 403 with an "invalid device code" error, so a test picks success or
        // failure through the server URL it passes.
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

        // Passing other.test sends this registration to the failing branch, so the refusal and its
        // error text come back over the pipe.
        var refused = await client.SendAsync(new IpcRequest(IpcCommand.Register, "BAD", "http://other.test"));
        Assert.False(refused!.Ok);
        Assert.Contains("invalid device code", refused.Error);

        // Three concurrent registrations over the same client must each get an Ok reply.
        var statuses = await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => client.SendAsync(new IpcRequest(IpcCommand.Register, "C-1"))));
        Assert.All(statuses, r => Assert.True(r!.Ok));
        var status = (await client.SendAsync(new IpcRequest(IpcCommand.GetStatus)))!.Status!;
        // DohUrl, AuxMessage and device match RegisterReply's url, aux and device, confirming the
        // stored registration feeds the status.
        Assert.Equal(new StatusDto("Active", "https://doh.example/q", "welcome", true, new[] { "Ethernet" }, "pc-1",
            "AA-BB-CC-DD-EE-FF", "dev-1", ProtectionEnabled: true), status);

        // Cancelling then awaiting lets the server loop finish before Dispose removes the
        // directory.
        stop.Cancel();
        await server;
    }

    [Fact]
    public async Task The_toggle_is_refused_with_the_current_status_while_the_administrator_locks_it()
    {
        // The registration server URL points at backend.test, so the worker treats the device as
        // registered.
        _ids.Save(new DeviceIdentity("id-1", "dev-1", "http://backend.test", "https://doh.example/q", "aux"));
        _prot.SetPolicy(new AppTogglePolicy(AppEnabled: false, ToggleLocked: true, Seen: true));

        var refused = await _worker.HandleAsync(new IpcRequest(IpcCommand.Enable), default);

        Assert.False(refused.Ok);
        Assert.Equal("Your administrator manages protection on this device; it is off.", refused.Error);
        Assert.Equal((false, true), (refused.Status!.ProtectionEnabled, refused.Status.ToggleLocked));
        // The refused Enable leaves the stored local flag at its default of true; only the
        // reported status follows the locked policy.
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

        // Once an identity exists, its aux text replaces the notice set above.
        _ids.Save(new DeviceIdentity("id-1", "dev-1", "http://backend.test", null, "from backend"));
        Assert.Equal("from backend", _worker.Status().AuxMessage);

        _prot.SetProtectionEnabled(false);
        _prot.SetPolicy(new AppTogglePolicy(AppEnabled: true, ToggleLocked: true, Seen: true));
        Assert.True(_worker.Status().ProtectionEnabled);   // the lock forces the backend's value

        var gone = await _worker.HandleAsync(new IpcRequest(IpcCommand.Deregister), default);
        // Deregistering clears the lock flag as well as the registration and restores the adapters
        // exactly once.
        Assert.Equal((false, "Unregistered", false), (gone.Status!.Registered, gone.Status.State, gone.Status.ToggleLocked));
        Assert.Null(_ids.Load());
        Assert.Equal(1, _applier.Restores);
    }

    [Fact]
    public async Task Refresh_checks_in_and_returns_the_backends_new_values()
    {
        // The stale URL and aux must be replaced by RegisterReply's values after the check-in.
        _ids.Save(new DeviceIdentity("id-1", "dev-1", "http://backend.test", "https://old.example/q", "old"));

        var refreshed = await _worker.HandleAsync(new IpcRequest(IpcCommand.Refresh), default);

        Assert.True(refreshed.Ok);
        Assert.Equal(("Active", "https://doh.example/q", "welcome"),
            (refreshed.Status!.State, refreshed.Status.DohUrl, refreshed.Status.AuxMessage));
    }

    [Fact]
    public async Task At_start_the_installers_pending_token_registers_with_the_default_backend_and_is_removed()
    {
        var token = Path.Combine(_dir.Path, "pending-token");
        // Surrounding whitespace and newline are written on purpose; the test still expects
        // registration to succeed and the file to be removed.
        File.WriteAllText(token, " T-1\n");

        await _worker.StartAsync(default);
        // Polls every 50 ms for at most 10_000 ms, i.e. up to 200 waits, until an identity exists
        // and the token file is gone; on timeout the asserts below fail.
        for (var waited = 0; (_ids.Load() is null || File.Exists(token)) && waited < 10_000; waited += 50)
            await Task.Delay(50);
        await _worker.StopAsync(default);

        Assert.False(File.Exists(token));
        Assert.Equal(("dev-1", "http://backend.test"), (_ids.Load()!.Device, _ids.Load()!.RegistrationServerUrl));
    }

    [Fact]
    public void Install_adds_the_extension_policy_and_uninstall_removes_it_and_hands_back_snapshotted_adapters()
    {
        // Environment variables are process-wide, so the old values are captured and restored in
        // finally.
        var saved = (Environment.GetEnvironmentVariable("BELRORIX_DATA_DIR"), Environment.GetEnvironmentVariable("BELRORIX_EXTENSION_ID"));
        Environment.SetEnvironmentVariable("BELRORIX_DATA_DIR", _dir.Path);
        Environment.SetEnvironmentVariable("BELRORIX_EXTENSION_ID", "ext-1");
        var registry = new JsonRegistry(Path.Combine(_dir.Path, "registry.json"));
        // Invokes the service assembly's entry point by reflection with a single flag and returns
        // its exit code.
        int Run(string flag) => (int)typeof(AgentWorker).Assembly.EntryPoint!.Invoke(null, new object[] { new[] { flag } })!;
        try
        {
            Assert.Equal(0, Run("--install"));
            // Each policy key must hold, under value "1", the extension id joined by a semicolon
            // to the update URL.
            Assert.All(ExtensionPolicy.Keys, key => Assert.Equal("ext-1;https://clients2.google.com/service/update2/crx",
                registry.ReadValues(key).GetValueOrDefault("1")));

            // "lo" is not on the proxy and reports the machine's servers, so its snapshot is stale
            // and dropped; an adapter that reports no servers keeps its snapshot.
            var snapshots = new KeyValueDnsSnapshotStore(registry);
            snapshots.Save("lo", AdapterDnsSettings.Dhcp);
            snapshots.Save("no-such-adapter", AdapterDnsSettings.Dhcp);
            Assert.Equal(0, Run("--uninstall"));
            Assert.All(ExtensionPolicy.Keys, key => Assert.Empty(registry.ReadValues(key)));
            // Afterwards the registry holds only the kept snapshot entry.
            Assert.Equal(new[] { "dns-snapshot::no-such-adapter" }, registry.Keys());
        }
        finally
        {
            Environment.SetEnvironmentVariable("BELRORIX_DATA_DIR", saved.Item1);
            Environment.SetEnvironmentVariable("BELRORIX_EXTENSION_ID", saved.Item2);
        }
    }
}
