using System.Buffers.Binary;
using System.Text;

namespace BelroRix.Core.Dns;

/// <summary>Encodes a DoH endpoint as a DNS stamp (sdns://) for dnscrypt-proxy config.</summary>
public static class DnsStamp
{
    /// <summary>
    /// Builds sdns:// stamp for a DoH endpoint. Protocol 0x02.
    /// addr is optional — pin to a specific IP to bypass bootstrap DNS during setup.
    /// </summary>
    public static string ForDoH(Uri uri, string? addr = null)
    {
        // Port is written only when it differs from the scheme default, e.g. "host:8443" but plain
        // "host" for 443.
        var host = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
        var path = string.IsNullOrEmpty(uri.AbsolutePath) ? "/" : uri.AbsolutePath;

        var data = new List<byte> { 0x02 };
        // All eight property bytes are zero, so no DNSSEC, no-log or no-filter property is
        // advertised.
        data.AddRange(new byte[8]); // props

        AddLengthPrefixed(data, string.IsNullOrEmpty(addr) ? Array.Empty<byte>() : Encoding.ASCII.GetBytes(addr));
        // Empty field between address and host; the stamp format expects it there, and leaving it
        // out shifts host and path into the wrong slots.
        AddLengthPrefixed(data, Array.Empty<byte>());
        AddLengthPrefixed(data, Encoding.ASCII.GetBytes(host));
        AddLengthPrefixed(data, Encoding.ASCII.GetBytes(path));

        return "sdns://" + Base64Url(data.ToArray());
    }

    private static void AddLengthPrefixed(List<byte> dst, byte[] data)
    {
        // One length byte caps each field at 255; longer values throw rather than wrap.
        if (data.Length > 255) throw new ArgumentException($"DNS stamp field exceeds 255 bytes: {data.Length}");
        dst.Add((byte)data.Length);
        dst.AddRange(data);
    }

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
