namespace BelroRix.Core.Dns;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Direct DNS-resolver client that asks a specific DNS server for a
/// specific domain and reports the verdict *with the Extended DNS Error
/// reason* (RFC 8914) where the resolver returns one.
/// </summary>
public sealed class EdeLookupClient
{
    /// <summary>
    /// Server and port are fixed for the instance's lifetime. A null timeout becomes 5 seconds.
    /// </summary>
    public EdeLookupClient(IDnsTransport transport, string server = "127.0.0.1", int port = 53, TimeSpan? timeout = null)
    {
        _transport = transport;
        _server = server;
        _port = port;
        _timeout = timeout ?? TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// One DNS lookup. Timeouts, network errors and malformed answers come
    /// back as a verdict with an error.
    /// <paramref name="type"/> is the IANA RR type name: A, AAAA, MX, TXT, NS, CNAME, PTR.
    /// </summary>
    public EdeVerdict Lookup(string domain, string type = "A")
    {
        // Rejected names never reach the transport. Every verdict keeps the caller's original
        // spelling in Domain.
        if (!TryNormalizeDomain(domain, out var ascii))
            return new EdeVerdict { Domain = domain, Error = "invalid_domain" };

        // The type lookup ignores case. An unknown name such as "CAA" silently queries type A (1).
        var qtype = QTypes.GetValueOrDefault(type, (ushort)1);
        // Random ID over the full 0-65535 range. It is checked against the response header below.
        var id    = (ushort)RandomNumberGenerator.GetInt32(0x10000);
        var query = DnsWireCodec.BuildQuery(id, ascii, qtype);

        byte[] resp;
        try     { resp = _transport.Exchange(query, _server, _port, _timeout); }
        catch (TimeoutException) { return new EdeVerdict { Domain = domain, Error = "timeout" }; }
        catch (SocketException ex) { return new EdeVerdict { Domain = domain, Error = "network", Detail = ex.Message }; }

        // The first two header bytes are the big-endian ID, e.g. 0x12 0x34 gives 4660. A short or
        // mismatched reply is reported as a network error and never parsed.
        if (resp.Length < 2 || ((resp[0] << 8) | resp[1]) != id)
            return new EdeVerdict { Domain = domain, Error = "network", Detail = "response ID mismatch" };

        DnsResponseInfo info;
        try     { info = DnsWireCodec.ParseResponse(resp); }
        catch (FormatException ex)
        {
            return new EdeVerdict { Domain = domain, Error = "network", Detail = "malformed response: " + ex.Message };
        }

        EdeInfo? ede = null;
        foreach (var opt in info.Options)
        {
            // Only the first EDE option carrying at least the 2-byte code is used. Shorter ones
            // are skipped and later EDE options are ignored.
            if (opt.Code != EdeOptionCode || opt.Data.Length < 2) continue;
            var code = (opt.Data[0] << 8) | opt.Data[1];
            // Remaining bytes: optional UTF-8 extra-text, possibly with a
            // trailing NUL. Trim the trailing NULs.
            var extra = Encoding.UTF8.GetString(opt.Data, 2, opt.Data.Length - 2).TrimEnd('\0');
            var desc  = EdeCodes.Describe(code);
            ede = new EdeInfo(code, desc.Label, desc.Friendly, desc.Category, extra.Length == 0 ? null : extra);
            break;
        }

        return new EdeVerdict
        {
            Domain = domain,
            Rcode  = DnsWireCodec.RcodeText(info.Rcode),
            Ede    = ede,
        };
    }

    private const int EdeOptionCode = 15;

    private static readonly Dictionary<string, ushort> QTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"]     = 1,
        ["NS"]    = 2,
        ["CNAME"] = 5,
        ["SOA"]   = 6,
        ["PTR"]   = 12,
        ["MX"]    = 15,
        ["TXT"]   = 16,
        ["AAAA"]  = 28,
        ["SVCB"]  = 64,
        ["HTTPS"] = 65,
    };

    private static bool TryNormalizeDomain(string domain, out string ascii)
    {
        ascii = "";
        // Dropping the trailing root dot makes "example.com." and "example.com" normalize to the
        // same string.
        var d = domain.Trim().TrimEnd('.');
        if (d.Length == 0) return false;
        // Convert non-ASCII via IdnMapping to an A-label punycode form.
        if (d.Any(c => c > 127))
        {
            try { d = new IdnMapping().GetAscii(d); }
            catch (ArgumentException) { return false; }
        }
        // The 253-character limit is checked after punycode conversion, because the A-label form
        // is longer than the Unicode form.
        if (d.Length > 253) return false;
        foreach (var lbl in d.Split('.'))
        {
            // Empty labels, as in "a..b", fail here. Underscores are allowed so that labels such
            // as "_dmarc" pass.
            if (lbl.Length is < 1 or > 63) return false;
            foreach (var c in lbl)
                if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')) return false;
        }
        ascii = d;
        return true;
    }

    private readonly IDnsTransport  _transport;
    private readonly string         _server;
    private readonly int            _port;
    private readonly TimeSpan       _timeout;
}
