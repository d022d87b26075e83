/*
 * Holds an adapter's IPv4 and IPv6 DNS server lists and whether each family uses DHCP, and
 * compares instances by list contents.
 */
namespace BelroRix.Core.Dns;

public record AdapterDnsSettings( IReadOnlyList<string> Ipv4Dns, IReadOnlyList<string> Ipv6Dns, bool IsDhcpV4, bool IsDhcpV6 )
{
    public static AdapterDnsSettings Dhcp { get; } = new( Array.Empty<string>(),  Array.Empty<string>(), true, true );
    public bool IsDhcp => IsDhcpV4 && IsDhcpV6;
    /// <summary>
    /// True when either list holds its family's loopback address, even if other servers are listed
    /// too.
    /// </summary>
    public bool IsProxyOnly => Ipv4Dns.Contains( "127.0.0.1" ) || Ipv6Dns.Contains( "::1" );

    /// <summary>
    /// Lists are compared element by element in order, so the same servers in another order are
    /// unequal.
    /// </summary>
    public virtual bool Equals( AdapterDnsSettings? other )
    {
        return other is not null
            && IsDhcpV4 == other.IsDhcpV4
            && IsDhcpV6 == other.IsDhcpV6
            && Ipv4Dns.SequenceEqual( other.Ipv4Dns )
            && Ipv6Dns.SequenceEqual( other.Ipv6Dns );
    }

    public override int GetHashCode()
    {
        int hash = HashCode.Combine( IsDhcpV4, IsDhcpV6 );
        foreach ( string server in Ipv4Dns )
        {
            hash = HashCode.Combine( hash, server );
        }
        foreach ( string server in Ipv6Dns )
        {
            hash = HashCode.Combine( hash, server );
        }
        return hash;
    }
}
