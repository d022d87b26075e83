/*
 * Tests for protection. FakeNetwork mimics netsh's per-adapter DNS settings, and a real
 * DnsActivator saves snapshots into an in-memory key-value store. The tests cover choosing which
 * adapters to protect, pointing them at the proxy and restoring them, starting and reloading the
 * proxy, restoring automatically when the proxy exits, per-family snapshot rules, and captive
 * portal detection. xUnit builds a new instance for each test, so the fields start empty each
 * time.
 */
using BelroRix.Core.Agent;
using BelroRix.Core.Detection;
using BelroRix.Core.Dns;

namespace BelroRix.Tests;

public class ProtectionTests
{
    /// <summary>
    /// An adapter as DHCP leaves it: one IPv4 server, no IPv6 servers, and both families on DHCP.
    /// </summary>
    private static readonly AdapterDnsSettings FromDhcp = new(new[] { "192.0.2.53" }, Array.Empty<string>(), true, true);

    /// <summary>netsh's side: each adapter's DNS settings, changed as netsh would change them.</summary>
    private sealed class FakeNetwork : INetworkManager
    {
        public readonly Dictionary<string, AdapterDnsSettings> Adapters = new();
        public readonly List<string> Calls = new();

        public Task<AdapterDnsSettings> GetDnsAsync(string iface, CancellationToken ct = default) => Task.FromResult(Adapters[iface]);

        public Task SetDnsAsync(string iface, IReadOnlyList<string> servers, CancellationToken ct = default)
        {
            Calls.Add($"{iface} set {string.Join(",", servers)}");
            // A whole-adapter set sorts servers into IPv4 (containing '.') or IPv6 (containing
            // ':') and marks both families static.
            Adapters[iface] = new(servers.Where(s => s.Contains('.')).ToList(), servers.Where(s => s.Contains(':')).ToList(), false, false);
            return Task.CompletedTask;
        }

        public Task SetDnsAsync(string iface, AddressFamily family, IReadOnlyList<string> servers, CancellationToken ct = default)
        {
            Calls.Add($"{iface} set {family} {string.Join(",", servers)}");
            var a = Adapters[iface];
            // A per-family set changes only that family's servers and makes only that family
            // static.
            Adapters[iface] = family == AddressFamily.Ipv4 ? a with { Ipv4Dns = servers, IsDhcpV4 = false } : a with { Ipv6Dns = servers, IsDhcpV6 = false };
            return Task.CompletedTask;
        }

        public Task ResetToDhcpAsync(string iface, CancellationToken ct = default)
        {
            Calls.Add($"{iface} dhcp");
            // A whole-adapter reset returns both families to the FromDhcp state.
            Adapters[iface] = FromDhcp;
            return Task.CompletedTask;
        }

        public Task ResetToDhcpAsync(string iface, AddressFamily family, CancellationToken ct = default)
        {
            Calls.Add($"{iface} dhcp {family}");
            var a = Adapters[iface];
            Adapters[iface] = family == AddressFamily.Ipv4 ? a with { Ipv4Dns = FromDhcp.Ipv4Dns, IsDhcpV4 = true } : a with { Ipv6Dns = FromDhcp.Ipv6Dns, IsDhcpV6 = true };
            return Task.CompletedTask;
        }
    }

    private sealed class MemoryKeyValueStore : IKeyValueStore
    {
        private readonly Dictionary<string, string> _values = new();
        public string? Get(string key) => _values.GetValueOrDefault(key);
        public void Set(string key, string value) => _values[key] = value;
        public void Delete(string key) => _values.Remove(key);
        public IEnumerable<string> Keys() => _values.Keys;
    }

    private sealed class FakeProxy : IDnscryptProcess
    {
        public event EventHandler? UnexpectedExit;
        public readonly List<string> Calls = new();
        public bool IsRunning { get; set; }
        public bool IsUpstreamReady { get; set; } = true;
        public string? LastUpstreamError => null;
        public IReadOnlyList<string> CurrentUpstreamIps => Array.Empty<string>();
        /// <summary>
        /// Start marks the proxy running; reload only records the call.
        /// </summary>
        public Task StartAsync(string dohUrl, IReadOnlyList<string> pinned, CancellationToken ct = default) { Calls.Add("start " + dohUrl); IsRunning = true; return Task.CompletedTask; }
        public Task ReloadAsync(string dohUrl, IReadOnlyList<string> pinned, CancellationToken ct = default) { Calls.Add("reload " + dohUrl); return Task.CompletedTask; }
        public Task StopAsync() { IsRunning = false; return Task.CompletedTask; }
        /// <summary>
        /// Exit stands in for the proxy stopping on its own and raises UnexpectedExit for the
        /// applier to handle.
        /// </summary>
        public void Exit() { IsRunning = false; UnexpectedExit?.Invoke(this, EventArgs.Empty); }
    }

    private sealed class FakeNics(params NicInfo[] nics) : INetworkInterfaceProvider
    {
        public IReadOnlyList<NicInfo> GetInterfaces() => nics;
        public bool HasGlobalIpv6() => false;
    }

    /// <summary>Answers the TXT query only through the internal DNS server 10.0.0.53.</summary>
    private sealed class InternalTxt : ITxtResolver
    {
        public Task<IReadOnlyList<string>> QueryTxtAsync(string domain, IReadOnlyList<string> dnsServers, CancellationToken ct = default) =>
            dnsServers.Contains("10.0.0.53") ? Task.FromResult<IReadOnlyList<string>>(new[] { "corp" })
                : dnsServers.Contains("10.0.0.99") ? throw new TimeoutException() : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
    }

    private sealed class FakeTls(bool ok) : ITlsProbe
    {
        /// <summary>
        /// A failed handshake throws instead of returning false.
        /// </summary>
        public Task<bool> HandshakeOkAsync(string host, int port, CancellationToken ct = default) => ok ? Task.FromResult(true) : throw new IOException("reset");
    }

    private sealed class FakeHttp(Func<string, string> finalUrl) : IHttpProbe
    {
        public int Calls;
        /// <summary>
        /// Every probe returns status 200 and the final URL computed from the requested one, so a
        /// redirect is modeled by a different URL.
        /// </summary>
        public Task<HttpProbeResult> ProbeAsync(string url, CancellationToken ct = default) { Calls++; return Task.FromResult(new HttpProbeResult(200, finalUrl(url))); }
    }

    private readonly FakeNetwork _net = new();
    private readonly MemoryKeyValueStore _kv = new();
    private readonly FakeProxy _proxy = new();

    /// <summary>
    /// The HTTP probe here never redirects, so a captive portal is never detected.
    /// </summary>
    private ProtectionApplier Applier(FakeNics nics, string? internalDomain = null) =>
        new(new DnsActivator(_net, new KeyValueDnsSnapshotStore(_kv)), _proxy,
            new CaptivePortalDetector(new FakeHttp(u => u)), nics, new InternalTxt(), internalDomain);

    private static NicInfo Nic(string name, bool gateway = true, NicKind kind = NicKind.Ethernet, string dns = "192.0.2.53") =>
        new(name, name + " adapter", kind, gateway, new[] { dns });

    [Fact]
    public async Task Evaluation_protects_gateway_adapters_that_are_neither_virtual_nor_internal()
    {
        // Wi-Fi has no gateway, vEthernet is a virtual switch by name, Tunnel is a tunnel by kind,
        // and Corp and Flaky use the two scripted internal servers.
        var nics = new FakeNics(Nic("Ethernet"), Nic("Wi-Fi", gateway: false, kind: NicKind.Wifi), Nic("vEthernet (Default Switch)"),
            Nic("Tunnel", kind: NicKind.Tunnel), Nic("Corp", dns: "10.0.0.53"), Nic("Flaky", dns: "10.0.0.99"));

        var withDomain = await Applier(nics, "_belrorix.corp.example").EvaluateInterfacesToProtectAsync();
        // Corp is excluded because its DNS answered the TXT query; Flaky stays, because a timeout
        // does not mark a network as internal.
        Assert.Equal(new[] { "Ethernet", "Flaky" }, withDomain.ToProtect);
        Assert.True(withDomain.AnyInternalNetwork);

        var withoutDomain = await Applier(nics).EvaluateInterfacesToProtectAsync();
        // With no internal domain, no TXT check runs, so Corp is protected and no network counts
        // as internal.
        Assert.Equal(new[] { "Ethernet", "Corp", "Flaky" }, withoutDomain.ToProtect);
        Assert.False(withoutDomain.AnyInternalNetwork);
    }

    [Fact]
    public async Task Protect_points_adapters_at_the_proxy_and_gives_dropped_and_all_adapters_their_dns_back()
    {
        _net.Adapters["A"] = FromDhcp;
        // B has static servers for both families, so it must get exactly these back.
        _net.Adapters["B"] = new(new[] { "198.51.100.1" }, new[] { "2001:db8::53" }, false, false);
        var applier = Applier(new FakeNics());

        await applier.ProtectAsync(new[] { "A", "B" });
        Assert.True(_net.Adapters["A"].IsProxyOnly && _net.Adapters["B"].IsProxyOnly);
        Assert.Equal(new[] { "A", "B" }, applier.ManagedInterfaces.OrderBy(x => x));

        // Dropping B from the set restores its original static settings, while A stays on the
        // proxy.
        await applier.ProtectAsync(new[] { "A" });
        Assert.Equal(new AdapterDnsSettings(new[] { "198.51.100.1" }, new[] { "2001:db8::53" }, false, false), _net.Adapters["B"]);
        Assert.Equal(new[] { "A" }, applier.ManagedInterfaces);

        await applier.RestoreAllAsync();
        Assert.Equal(FromDhcp, _net.Adapters["A"]);
        Assert.Empty(applier.ManagedInterfaces);
        // RestoreAll also deletes every saved snapshot.
        Assert.Empty(_kv.Keys());

        await applier.ProtectAsync(new[] { "A" });
        // When the proxy exits unexpectedly, the applier restores the managed adapters without
        // being asked.
        _proxy.Exit();
        Assert.Equal(FromDhcp, _net.Adapters["A"]);
        Assert.Empty(applier.ManagedInterfaces);
    }

    [Fact]
    public async Task The_proxy_is_started_once_and_reloaded_only_when_the_server_or_pins_change()
    {
        var applier = Applier(new FakeNics());
        // A repeat call with the same URL and pins does nothing; changing either one causes a
        // reload, never a second start.
        Assert.True(await applier.EnsureProxyReadyAsync("https://a.example/q", new[] { "192.0.2.1" }));
        await applier.EnsureProxyReadyAsync("https://a.example/q", new[] { "192.0.2.1" });
        await applier.EnsureProxyReadyAsync("https://a.example/q", new[] { "192.0.2.2" });
        await applier.EnsureProxyReadyAsync("https://b.example/q", new[] { "192.0.2.2" });
        Assert.Equal(new[] { "start https://a.example/q", "reload https://a.example/q", "reload https://b.example/q" }, _proxy.Calls);
    }

    [Fact]
    public async Task Activator_snapshots_the_first_real_settings_only_and_restores_each_family()
    {
        var activator = new DnsActivator(_net, new KeyValueDnsSnapshotStore(_kv));
        // IPv4 is static and worth saving; IPv6 is on DHCP and holds only a site-local fec0
        // address.
        _net.Adapters["A"] = new(new[] { "198.51.100.1" }, new[] { "fec0:0:0:ffff::1" }, false, true);
        await activator.ProtectAsync("A");
        _net.Calls.Clear();
        await activator.ProtectAsync("A");                    // already on the proxy: nothing happens
        Assert.Empty(_net.Calls);

        await activator.RestoreAsync("A");                    // fec0 was never saved; v6 goes back to DHCP
        // Each family is restored on its own, so IPv4 gets its saved server and IPv6 goes back to
        // DHCP.
        Assert.Equal(new[] { "A set Ipv4 198.51.100.1", "A dhcp Ipv6" }, _net.Calls);
        // The snapshot is deleted once it has been restored.
        Assert.Empty(_kv.Keys());

        _net.Adapters["B"] = new(Array.Empty<string>(), new[] { "fec0:0:0:ffff::2" }, false, false);
        await activator.ProtectAsync("B");                    // nothing real to save: static families get the fallback
        _net.Calls.Clear();
        await activator.RestoreAsync("B");
        // Each static family gets a two-server fallback list in this order.
        Assert.Equal(new[] { "B set Ipv4 1.1.1.1,9.9.9.9", "B set Ipv6 2606:4700:4700::1111,2620:fe::fe" }, _net.Calls);

        _net.Adapters["C"] = new(new[] { "127.0.0.1" }, Array.Empty<string>(), false, false);
        _net.Calls.Clear();
        await activator.RestoreAsync("C");                    // on the proxy with no snapshot: whole adapter to DHCP
        Assert.Equal(new[] { "C dhcp" }, _net.Calls);

        _net.Adapters["D"] = FromDhcp;
        await activator.ProtectAsync("D");
        _net.Adapters["D"] = FromDhcp;                        // someone else took it off the proxy
        _net.Calls.Clear();
        await activator.RestoreAsync("D");
        // Because the adapter is no longer on the proxy, the restore leaves it alone.
        Assert.Empty(_net.Calls);
        Assert.Empty(_kv.Keys());                             // the stale snapshot is dropped
    }

    [Fact]
    public async Task Captive_portal_check_trusts_a_good_handshake_then_looks_for_a_redirect_to_another_host()
    {
        var sameHost = new FakeHttp(u => u + "generate_204");
        // A successful TLS handshake is enough to rule out a portal, so no HTTP probe is made.
        Assert.False(await new CaptivePortalDetector(sameHost, "https://check.example/", "http://check.example/", tls: new FakeTls(true)).IsBehindPortalAsync());
        Assert.Equal(0, sameHost.Calls);

        Assert.False(await new CaptivePortalDetector(sameHost, "https://check.example/", "http://check.example/", tls: new FakeTls(false)).IsBehindPortalAsync());
        // After a failed handshake, one HTTP probe runs; a redirect on the same host is not a
        // portal.
        Assert.Equal(1, sameHost.Calls);

        var portal = new FakeHttp(_ => "http://login.hotel.example/portal");
        // A redirect to a different host is a portal, both with explicit check URLs and with the
        // detector's defaults.
        Assert.True(await new CaptivePortalDetector(portal, "https://check.example/", "http://check.example/", tls: new FakeTls(false)).IsBehindPortalAsync());
        Assert.True(await new CaptivePortalDetector(portal).IsBehindPortalAsync());
    }
}
