using System.Net.Sockets;
using BelroRix.Core.Detection;
using BelroRix.Core.Dns;

namespace BelroRix.Core.Agent;

/// <summary>
/// The platform side of protection: picks the adapters to protect, asks the captive-portal
/// detector, runs dnscrypt-proxy for the assigned DoH server and points adapters at it through
/// <see cref="DnsActivator"/>. When the proxy dies, every managed adapter gets its DNS back.
/// </summary>
public sealed class ProtectionApplier : IProtectionApplier
{
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

    private readonly DnsActivator _activator;
    private readonly IDnscryptProcess _proxy;
    private readonly CaptivePortalDetector _captive;
    private readonly INetworkInterfaceProvider _nics;
    private readonly ITxtResolver? _txt;
    private readonly string? _internalDnsDomain;
    private readonly Action<string>? _log;
    private readonly SemaphoreSlim _dnsGate = new(1, 1);
    private readonly HashSet<string> _managed = new(StringComparer.OrdinalIgnoreCase);
    private (string DohUrl, string Pinned)? _started;

    public ProtectionApplier(DnsActivator activator, IDnscryptProcess proxy, CaptivePortalDetector captive,
        INetworkInterfaceProvider nics, ITxtResolver? txt = null, string? internalDnsDomain = null, Action<string>? log = null)
    {
        _activator = activator;
        _proxy = proxy;
        _captive = captive;
        _nics = nics;
        _txt = txt;
        _internalDnsDomain = string.IsNullOrWhiteSpace(internalDnsDomain) ? null : internalDnsDomain;
        _log = log;
        _proxy.UnexpectedExit += async (_, _) =>
        {
            _log?.Invoke("proxy exited unexpectedly -> restoring adapters");
            try { await RestoreAllAsync(); }
            catch (Exception ex) { _log?.Invoke("restore after proxy exit failed: " + ex.Message); }
        };
    }

    public IReadOnlyCollection<string> ManagedInterfaces
    {
        get { lock (_managed) return _managed.ToArray(); }
    }

    public string? LastReadinessError => _proxy.LastUpstreamError;

    public bool HasGlobalIpv6() => _nics.HasGlobalIpv6();

    public async Task<InterfaceEvaluation> EvaluateInterfacesToProtectAsync(CancellationToken ct = default)
    {
        var toProtect = new List<string>();
        var anyInternal = false;
        foreach (var nic in _nics.GetInterfaces().Where(n => n.HasGateway && !InterfaceClassifier.ShouldSkip(n)))
        {
            var location = await LocateAsync(nic, ct);
            _log?.Invoke($"nic '{nic.Name}': {location.Status} internalDns={location.HasInternalDns}");
            if (location.ShouldSkip) anyInternal = true;
            else toProtect.Add(nic.Name);
        }
        return new InterfaceEvaluation(toProtect, anyInternal);
    }

    /// <summary>An adapter whose own DNS servers answer the internal-DNS domain's TXT is on the
    /// internal network, and is left alone.</summary>
    private async Task<InterfaceLocationInfo> LocateAsync(NicInfo nic, CancellationToken ct)
    {
        var internalDns = false;
        if (_internalDnsDomain is not null && _txt is not null)
        {
            try
            {
                internalDns = (await _txt.QueryTxtAsync(_internalDnsDomain, nic.DnsServers, ct)).Count > 0;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _log?.Invoke($"nic '{nic.Name}': internal-DNS query failed: {ex.Message}");
            }
        }
        return new InterfaceLocationInfo(nic.Name, internalDns ? LocationStatus.Internal : LocationStatus.External,
            nic.DnsServers, internalDns, ShouldSkip: internalDns);
    }

    public Task<bool> IsCaptivePortalAsync(CancellationToken ct = default) => _captive.IsBehindPortalAsync(ct);

    public async Task<bool> EnsureProxyReadyAsync(string dohUrl, IReadOnlyList<string> pinnedAddresses, CancellationToken ct = default)
    {
        var wanted = (dohUrl, string.Join(",", pinnedAddresses));
        if (!_proxy.IsRunning)
            await _proxy.StartAsync(dohUrl, pinnedAddresses, ct);
        else if (_started != wanted)
            await _proxy.ReloadAsync(dohUrl, pinnedAddresses, ct);
        _started = wanted;

        var deadline = DateTime.UtcNow + ReadyTimeout;
        while (!_proxy.IsUpstreamReady && _proxy.IsRunning && DateTime.UtcNow < deadline)
            await Task.Delay(200, ct);
        return _proxy.IsUpstreamReady;
    }

    public async Task<bool> IsUpstreamReachableAsync(int port, CancellationToken ct = default)
    {
        var ips = _proxy.CurrentUpstreamIps;
        // Nothing pinned means the proxy resolved the host itself: nothing to probe here.
        if (ips.Count == 0) return true;
        foreach (var ip in ips)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ConnectTimeout);
            try
            {
                var address = System.Net.IPAddress.Parse(ip);
                using var tcp = new TcpClient(address.AddressFamily);
                await tcp.ConnectAsync(address, port, cts.Token);
                return true;
            }
            catch (Exception ex) when (ex is SocketException || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                _log?.Invoke($"upstream {ip}:{port} unreachable: {ex.Message}");
            }
        }
        return false;
    }

    public async Task ProtectAsync(IReadOnlyList<string> interfaces, CancellationToken ct = default)
    {
        await _dnsGate.WaitAsync(ct);
        try
        {
            foreach (var iface in ManagedInterfaces.Where(m => !interfaces.Contains(m, StringComparer.OrdinalIgnoreCase)))
            {
                await _activator.RestoreAsync(iface, ct);
                lock (_managed) _managed.Remove(iface);
            }
            foreach (var iface in interfaces)
            {
                await _activator.ProtectAsync(iface, ct);
                lock (_managed) _managed.Add(iface);
            }
        }
        finally
        {
            _dnsGate.Release();
        }
    }

    public async Task RestoreAllAsync(CancellationToken ct = default)
    {
        await _dnsGate.WaitAsync(ct);
        try
        {
            foreach (var iface in ManagedInterfaces)
            {
                await _activator.RestoreAsync(iface, ct);
                lock (_managed) _managed.Remove(iface);
            }
        }
        finally
        {
            _dnsGate.Release();
        }
    }
}
