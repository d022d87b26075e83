using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BelroRix.Core.Dns;

/// <summary>
/// Renders dnscrypt-proxy.toml from a chosen DoH endpoint. listen_addresses
/// must match what DnsActivator points adapters at; keep both sides in sync.
/// </summary>
public static class DnscryptConfigBuilder
{
    /// <summary>Builds a dnscrypt-proxy.toml for a single DoH endpoint. The
    /// endpoint is encoded as a DNS stamp (protocol 0x02) inside the
    /// static server entry: dnscrypt-proxy dials the stamp, never the plain
    /// URL.
    ///
    /// When <paramref name="pinnedAddresses"/> is given, each stamp pins the
    /// endpoint to one of those addresses: dnscrypt-proxy does
    /// NOT resolve the DoH host through the system resolver - which is us -
    /// so a DNS override of the DoH host cannot redirect it anywhere.
    /// TLS still authenticates the host name: the SNI and certificate check
    /// use the host from the URL. IPv4 addresses are placed first. With no
    /// pinned addresses, a single stamp without an address is written and
    /// the host is resolved lazily.</summary>
    public static string Build(string dohUrl, string serverName = "belrorix-doh",
        IReadOnlyList<IPAddress>? pinnedAddresses = null, bool allowIpv6 = true)
    {
        if (string.IsNullOrWhiteSpace(dohUrl))
            throw new ArgumentException("DoH URL must not be empty", nameof(dohUrl));
        if (!Uri.TryCreate(dohUrl, UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException($"DoH URL must be absolute https: '{dohUrl}'", nameof(dohUrl));

        var addrs = EffectiveAddresses(pinnedAddresses, allowIpv6);

        // One stamp per pinned address: the TLS connection stays identical
        // between them (same host name and certificate).
        // IPv6 addresses are square-bracketed because the format expects it that way.
        var servers = new List<(string Name, string Stamp)>();
        // With no pinned addresses, one unpinned stamp is written, named exactly serverName.
        if (addrs.Count == 0)
        {
            servers.Add((serverName, DnsStamp.ForDoH(endpoint)));
        }
        else
        {
            int v4 = 0, v6 = 0;
            foreach (var a in addrs)
            {
                bool isV6 = a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
                // Each family has its own counter. Two IPv4 and one IPv6 with name "x" give
                // "x-v4", "x-v4-1" and "x-v6".
                int n = isV6 ? v6++ : v4++;
                string sfx = (isV6 ? "v6" : "v4") + (n == 0 ? "" : $"-{n}");
                // endpoint.Port is 443 when the URL omits a port, so every stamp carries an
                // explicit port.
                string ipHost = isV6 ? $"[{a}]:{endpoint.Port}" : $"{a}:{endpoint.Port}";
                servers.Add((serverName + "-" + sfx, DnsStamp.ForDoH(endpoint, ipHost)));
            }
        }

        var sb = new StringBuilder();
        sb.AppendLine("listen_addresses = ['127.0.0.1:53', '[::1]:53']");
        sb.AppendLine("max_clients = 250");
        sb.AppendLine($"server_names = [{string.Join(", ", servers.Select(s => "'" + s.Name + "'"))}]");
        sb.AppendLine("ipv4_servers = true");
        sb.AppendLine("ipv6_servers = true");
        sb.AppendLine("require_dnssec = false");
        sb.AppendLine("cache = true");
        sb.AppendLine("cache_size = 4096");
        sb.AppendLine();
        sb.AppendLine("[static]");
        foreach (var (name, stamp) in servers)
        {
            sb.AppendLine($"[static.'{name}']");
            // DnscryptConfigReader looks for this marker line. Changing its text breaks
            // recognition of files this builder wrote.
            sb.AppendLine($"# DoH endpoint: {endpoint}");
            sb.AppendLine($"stamp = '{stamp}'");
        }
        return sb.ToString();
    }

    /// <summary>Addresses the stamps actually carry: enabled families only,
    /// IPv4 first. Split out so "what was pinned" is testable without
    /// rendering TOML.</summary>
    public static List<IPAddress> EffectiveAddresses(
        IReadOnlyList<IPAddress>? pinnedAddresses, bool allowIpv6)
    {
        // OrderBy is stable, so addresses keep their given order within each family.
        var addrs = (pinnedAddresses ?? Array.Empty<IPAddress>())
            .OrderBy(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 1 : 0).ToList();
        if (!allowIpv6)
        {
            var v4Only = addrs.Where(a => a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6).ToList();
            // If IPv6 is disallowed but only IPv6 addresses were pinned, they are kept, so the
            // result is not empty and pinning is not lost.
            if (v4Only.Count > 0) addrs = v4Only;
        }
        return addrs;
    }
}
