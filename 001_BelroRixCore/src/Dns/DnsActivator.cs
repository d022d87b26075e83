using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BelroRix.Core.Dns;

/// <summary>
/// Keeps adapters pointed at the local dnscrypt-proxy for as long as the
/// relay is actually serving. Deliberately does not react to global
/// protection state: an adapter's own DNS servers are supposed to stay
/// intact while the relay is stopped, so protection
/// only engages when the relay is up and lets go the moment it isn't.
/// </summary>
public sealed class DnsActivator
{
    // What an adapter gets pointed at: dnscrypt-proxy's loopback listeners.
    // The address family matches the family being protected.
    private static readonly string[] ProxyServers = { "127.0.0.1", "::1" };

    // Last-resort fallback for a family that was never touched (e.g. only
    // IPv4 was configured) yet still needs restoring to something concrete.
    private static readonly string[] FallbackV4 = { "1.1.1.1", "9.9.9.9" };
    private static readonly string[] FallbackV6 = { "2606:4700:4700::1111", "2620:fe::fe" };

    private readonly INetworkManager _net;
    private readonly IDnsSnapshotStore _snapshots;
    private readonly Action<string>? _log;

    public DnsActivator(INetworkManager net, IDnsSnapshotStore snapshots,
        Action<string>? log = null)
    {
        _net = net;
        _snapshots = snapshots;
        _log = log;
    }

    /// <summary>
    /// Points the adapter at the proxy, snapshotting whatever it had first
    /// if that hasn't been saved yet (another profile on the same adapter,
    /// or a previous activation). No-op if already pointed at the proxy -
    /// caller is responsible for only invoking this while protection is on.
    /// </summary>
    public async Task ProtectAsync(string iface, CancellationToken ct = default)
    {
        // Re-read right before touching anything: restore after uninstall
        // may already have run while this task was queued, and snapshotting
        // 127.0.0.1/::1 here would poison every future restore with loopback.
        var current = await _net.GetDnsAsync(iface, ct);
        // An adapter already on the proxy keeps its existing snapshot, so repeated calls never
        // overwrite the originals.
        if (current.IsProxyOnly)
            return;

        // The snapshot is saved before SetDnsAsync, so if that call throws, the originals are
        // still on record.
        _snapshots.Save(iface,
            // The proxy's own loopback listeners must never be stored as
            // "original" servers, or restore would write them back forever.
            new AdapterDnsSettings(
                current.Ipv4Dns.Where(IsRealServer).ToList(),
                current.Ipv6Dns.Where(IsRealServer).ToList(),
                current.IsDhcpV4,
                current.IsDhcpV6));
        await _net.SetDnsAsync(iface, ProxyServers, ct);
        _log?.Invoke($"dns: protect '{iface}' -> proxy [{string.Join(",", ProxyServers)}] " +
                     $"(saved v4=[{string.Join(",", current.Ipv4Dns.Where(IsRealServer))}] " +
                     $"v6=[{string.Join(",", current.Ipv6Dns.Where(IsRealServer))}] dhcpV4={current.IsDhcpV4} dhcpV6={current.IsDhcpV6})");
    }

    /// <summary>
    /// Hands the adapter back its snapshotted original DNS for every family
    /// still pointed at the proxy. Safe to call speculatively: no-op if that
    /// family was already never touched.
    /// </summary>
    public async Task RestoreAsync(string iface, CancellationToken ct = default)
    {
        var current = await _net.GetDnsAsync(iface, ct);
        // The adapter is not on the proxy, so any snapshot is stale. It is dropped only when the
        // adapter reports some servers; an adapter reporting none keeps its snapshot.
        if (!current.IsProxyOnly)
        {
            if (current.Ipv4Dns.Count > 0 || current.Ipv6Dns.Count > 0)
                _snapshots.Remove(iface);
            return;
        }

        var original = _snapshots.Load(iface);
        // With nothing saved, the whole adapter goes to DHCP rather than being left on loopback.
        if (original is null)
        {
            _log?.Invoke($"dns: restore '{iface}' -> reset to DHCP (no snapshot)");
            await _net.ResetToDhcpAsync(iface, ct);
            return;
        }
        _log?.Invoke($"dns: restore '{iface}' -> v4dhcp={original.IsDhcpV4} v6dhcp={original.IsDhcpV6} " +
                     $"saved v4=[{string.Join(",", original.Ipv4Dns)}] v6=[{string.Join(",", original.Ipv6Dns)}]");

        // IPv4 is restored before IPv6. If IPv4 throws, IPv6 is skipped and the snapshot stays.
        await RestoreFamily(iface, AddressFamily.Ipv4, original.Ipv4Dns, original.IsDhcpV4, ct);
        await RestoreFamily(iface, AddressFamily.Ipv6, original.Ipv6Dns, original.IsDhcpV6, ct);

        // Only drop the snapshot once every configured family restored;
        // mid-failure leaves it in place so the next recovery attempt can
        // still hand the adapter back its real servers.
        _snapshots.Remove(iface);
    }

    private async Task RestoreFamily(string iface, AddressFamily f, IReadOnlyList<string> saved, bool wasDhcp, CancellationToken ct)
    {
        if (wasDhcp)
        {
            await _net.ResetToDhcpAsync(iface, f, ct);
            return;
        }
        var realServers = saved.Where(IsRealServer).ToList();
        if (realServers.Count > 0)
            await _net.SetDnsAsync(iface, f, realServers, ct);
        else
            await _net.SetDnsAsync(iface, f, f == AddressFamily.Ipv4 ? FallbackV4 : FallbackV6, ct);
    }

    private static bool IsRealServer(string dns) =>
        dns != "127.0.0.1" && dns != "::1" && !dns.StartsWith("fec0", StringComparison.OrdinalIgnoreCase);
}
