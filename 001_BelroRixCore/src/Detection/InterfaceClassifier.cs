namespace BelroRix.Core.Detection;

public static class InterfaceClassifier
{
    // Virtual/tunnel/container adapters that routinely appear as "usable"
    // (vEthernet (Default Switch), Hyper-V, WireGuard, OpenVPN, Tailscale, ...).
    // Case-insensitive substring match against NIC name + description.
    private static readonly string[] VirtualNamePatterns =
    {
        "vethernet", "hyper-v", "loopback", "tap-windows", "tap adapter",
        "wireguard", "openvpn", "wintun", "docker", "wsl", "vmware",
        "virtualbox", "tunnel", "tailscale", "zerotier", "pseudo-interface", "ppp",
    };

    // Only Ethernet, Wi-Fi and otherwise unclassified adapters are candidates;
    // every other kind is skipped, as is any adapter whose name or description
    // matches a virtual pattern.
    public static bool ShouldSkip(NicInfo nic)
    {
        var kind = nic.Kind;
        // Every kind other than Ethernet, Wi-Fi and Other is skipped before names are checked.
        if (kind != NicKind.Ethernet && kind != NicKind.Wifi && kind != NicKind.Other)
            return true;

        var lowered = (nic.Name + " " + nic.Description).ToLowerInvariant();
        // Substring matching means "ppp" or "wsl" also skip any adapter whose name merely contains
        // those letters.
        return VirtualNamePatterns.Any(lowered.Contains);
    }
}
