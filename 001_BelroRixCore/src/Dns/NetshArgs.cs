namespace BelroRix.Core.Dns;

using System.Linq;

/// <summary>
/// Builders for <c>netsh interface &lt;ipv4|ipv6&gt; &lt;verb&gt; dnsservers ...</c>
/// arguments. One set for each address family; the apply path is the same
/// regardless of IP version, just with different netsh subtokens.
/// </summary>
public static class NetshArgs
{
    /// <summary>
    /// Every family other than IPv4 maps to ipv6.
    /// </summary>
    private static string Proto(AddressFamily f) => f != AddressFamily.Ipv4 ? "ipv6" : "ipv4";

    // Quotes would end the quoted name early and let the rest become extra arguments.
    private static string Name(string iface) => (iface ?? "").Replace("\"", "");

    // A server address is a single token; whitespace or quotes would add arguments.
    private static string Token(string server) => string.Concat((server ?? "").Where(c => !char.IsWhiteSpace(c) && c != '"'));

    /// <summary>
    /// Replaces the adapter's whole server list with this one address. Use AddDns to append further
    /// servers.
    /// </summary>
    public static string SetPrimaryDns(string iface, string server, AddressFamily f)
        => $"interface {Proto(f)} set dnsservers name=\"{Name(iface)}\" static {Token(server)} primary no";

    /// <summary>
    /// index is the position in netsh's server list. For example, index=2 after SetPrimaryDns adds
    /// a second server.
    /// </summary>
    public static string AddDns(string iface, string server, AddressFamily f, int index)
        => $"interface {Proto(f)} add dnsservers name=\"{Name(iface)}\" address={Token(server)} index={index}";

    /// <summary>
    /// Drops the static entries so the adapter takes its DNS servers from DHCP again.
    /// </summary>
    public static string ResetToDhcp(string iface, AddressFamily f)
        => $"interface {Proto(f)} set dnsservers name=\"{Name(iface)}\" source=dhcp";
}
