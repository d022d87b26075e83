using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BelroRix.Core.Detection;

/// <summary>This machine's adapters, from System.Net.NetworkInformation.</summary>
public sealed class NetworkInterfaceProvider : INetworkInterfaceProvider
{
    public IReadOnlyList<NicInfo> GetInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .Select(n =>
            {
                var props = n.GetIPProperties();
                return new NicInfo(n.Name, n.Description, KindOf(n.NetworkInterfaceType),
                    props.GatewayAddresses.Any(g => !g.Address.Equals(System.Net.IPAddress.Any) && !g.Address.Equals(System.Net.IPAddress.IPv6Any)),
                    props.DnsAddresses.Select(a => a.ToString()).ToList(), n.Id);
            })
            .ToList();

    public bool HasGlobalIpv6() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => u.Address)
            .Any(a => a.AddressFamily == AddressFamily.InterNetworkV6 && !System.Net.IPAddress.IsLoopback(a) &&
                      !a.IsIPv6LinkLocal && !a.IsIPv6SiteLocal && !a.IsIPv6UniqueLocal && !a.IsIPv4MappedToIPv6);

    private static NicKind KindOf(NetworkInterfaceType type) => type switch
    {
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Ethernet3Megabit => NicKind.Ethernet,
        NetworkInterfaceType.Wireless80211 => NicKind.Wifi,
        NetworkInterfaceType.Loopback => NicKind.Loopback,
        NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp => NicKind.Tunnel,
        _ => NicKind.Other,
    };
}
