/*
 * Sets, reads and resets DNS servers for each adapter. Writes are netsh commands built by
 * NetshArgs and run by the injected runner, and any non-zero exit throws
 * InvalidOperationException. Reads come from NetworkInterface, and the Tcpip/Tcpip6 registry keys
 * tell static DNS from DHCP-supplied DNS. A mixed server list is split by address family, and each
 * family is written as one primary server followed by numbered additions.
 */
using System.Net;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BelroRix.Core.Dns;

public sealed class NetshNetworkManager : INetworkManager
{
    private const string Netsh = "netsh";
    private readonly ICommandRunner _runner;

    public NetshNetworkManager(ICommandRunner runner) => _runner = runner;

    public async Task SetDnsAsync(string iface, IReadOnlyList<string> servers, CancellationToken ct = default)
    {
        // Any string that does not parse as IPv4 goes into the IPv6 list, including strings that
        // do not parse at all.
        var ipv4 = servers.Where(IsIpv4).ToList();
        var ipv6 = servers.Where(s => !IsIpv4(s)).ToList();
        // IPv4 is applied first. If netsh fails there, the method throws and IPv6 is never
        // touched.
        await ApplyFamily(iface, ipv4, AddressFamily.Ipv4, ct);
        await ApplyFamily(iface, ipv6, AddressFamily.Ipv6, ct);
    }

    public Task SetDnsAsync(string iface, AddressFamily family, IReadOnlyList<string> servers, CancellationToken ct = default)
        => ApplyFamily(iface, servers.ToList(), family, ct);

    public async Task ResetToDhcpAsync(string iface, CancellationToken ct = default)
    {
        // The same order holds here: a failed IPv4 reset skips the IPv6 reset.
        await Run(NetshArgs.ResetToDhcp(iface, AddressFamily.Ipv4), ct);
        await Run(NetshArgs.ResetToDhcp(iface, AddressFamily.Ipv6), ct);
    }

    public Task ResetToDhcpAsync(string iface, AddressFamily family, CancellationToken ct = default)
        => Run(NetshArgs.ResetToDhcp(iface, family), ct);

    public Task<AdapterDnsSettings> GetDnsAsync(string iface, CancellationToken ct = default)
    {
        // The adapter is matched by its name, ignoring case, and the first match wins.
        var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => string.Equals(n.Name, iface, StringComparison.OrdinalIgnoreCase));

        // An adapter that is not found is reported as having no servers, with DHCP on both
        // families.
        if (nic is null)
            return Task.FromResult(new AdapterDnsSettings(Array.Empty<string>(), Array.Empty<string>(), true, true));

        var props = nic.GetIPProperties();
        var ipv4 = new List<string>();
        var ipv6 = new List<string>();
        foreach (var addr in props.DnsAddresses)
        {
            if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ipv4.Add(addr.ToString());
            else if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                ipv6.Add(addr.ToString());
        }

        var dhcpV4 = true;
        var dhcpV6 = true;
        // On other platforms the registry cannot be read, so both families stay reported as DHCP.
        if (OperatingSystem.IsWindows())
        {
            // These registry keys are named by the adapter's GUID, which is nic.Id.
            dhcpV4 = IsDhcpSuppliedDns(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces", nic.Id);
            dhcpV6 = IsDhcpSuppliedDns(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces", nic.Id);
        }

        return Task.FromResult(new AdapterDnsSettings(ipv4, ipv6, dhcpV4, dhcpV6));
    }

    private async Task ApplyFamily(string iface, List<string> servers, AddressFamily f, CancellationToken ct)
    {
        // An empty list runs no command, so the servers already set for that family stay as they
        // are.
        if (servers.Count == 0)
            return;
        await Run(NetshArgs.SetPrimaryDns(iface, servers[0], f), ct);
        // The index starts at 2 after the primary. For example, [a, b, c] sets a as primary, adds
        // b at index 2 and adds c at index 3.
        for (int i = 1; i < servers.Count; i++)
            await Run(NetshArgs.AddDns(iface, servers[i], f, i + 1), ct);
    }

    private async Task Run(string args, CancellationToken ct)
    {
        var r = await _runner.RunAsync(Netsh, args, ct);
        // The message includes both stderr and stdout, because either stream may carry the error
        // text.
        if (r.ExitCode != 0)
            throw new InvalidOperationException($"netsh failed ({r.ExitCode}): {r.StdErr.Trim()} {r.StdOut.Trim()}".Trim());
    }

    private static bool IsIpv4(string ip)
    {
        return IPAddress.TryParse(ip, out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
    }

    // EnableDHCP == 0 or a non-empty NameServer => static; otherwise (or key missing) => DHCP
    [SupportedOSPlatform("windows")]
    private static bool IsDhcpSuppliedDns(string parentKey, string guid)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(parentKey + "\\" + guid);
            if (key is null)
                return true;
            // A missing or non-integer EnableDHCP counts as 1, meaning DHCP is on.
            var enableDhcp = key.GetValue("EnableDHCP") as int? ?? 1;
            if (enableDhcp == 0)
                return false;
            var nameServer = key.GetValue("NameServer") as string;
            return string.IsNullOrEmpty(nameServer);
        }
        catch
        {
            // Any registry error is treated as DHCP, the same as a missing key.
            return true;
        }
    }
}
