using System.Buffers.Binary;
using System.Text;

namespace BelroRix.Core.Dns;

/// <summary>
/// RFC 1035 + RFC 6891 wire codec — the minimum needed to ask a DoH resolver
/// a single question with EDNS and the DO bit set, and to read back the
/// response code and the EDNS options of its answer.
///
/// The DO bit rides the EDNS OPT record on an ordinary low-type query, which a
/// conforming resolver answers with its real RRSIGs.
/// </summary>
public static class DnsWireCodec
{
    private const ushort OptType = 41;
    /// <summary>
    /// 1232 bytes is the common EDNS buffer that avoids IP fragmentation.
    /// </summary>
    private const ushort UdpPayloadSize = 1232;

    /// <summary>
    /// One-question query: RD=1 (recursion-desired),
    /// single additional OPT record advertising an EDNS buffer and DO=1.
    /// </summary>
    public static byte[] BuildQuery(ushort id, string asciiDomain, ushort qtype)
    {
        var buf = new List<byte>(64);
        void U16(ushort v) { buf.Add((byte)(v >> 8)); buf.Add((byte)v); }

        U16(id);
        U16(0x0100); // QR=0, RD=1
        U16(1);      // QDCOUNT
        U16(0);      // ANCOUNT
        U16(0);      // NSCOUNT
        U16(1);      // ARCOUNT (the OPT below)

        // Labels are not length-checked; a label over 63 bytes is written with a length byte a
        // resolver rejects, and one over 255 wraps.
        foreach (var label in asciiDomain.TrimEnd('.').Split('.'))
        {
            var b = Encoding.ASCII.GetBytes(label);
            buf.Add((byte)b.Length);
            buf.AddRange(b);
        }
        buf.Add(0); // root label terminates the name

        U16(qtype);
        U16(1); // IN

        // OPT pseudo-RR (RFC 6891 §6.1.2): NAME root, TYPE OPT, CLASS = UDP
        // payload size, then TTL = ext-rcode(8) | version(8) | DO(1) | Z(15),
        // RDLEN 0 (no EDNS options).
        buf.Add(0);
        U16(OptType);
        U16(UdpPayloadSize);
        buf.Add(0);    // xrcode
        buf.Add(0);    // version
        // High bit of the TTL's third byte is the DO flag; the remaining fifteen Z bits stay zero.
        buf.Add(0x80); // DO = 1
        buf.Add(0);
        U16(0);         // RDLEN

        return buf.ToArray();
    }

    /// <summary>Header + every resource record, with OPT options captured raw.</summary>
    public static DnsResponseInfo ParseResponse(ReadOnlySpan<byte> msg)
    {
        if (msg.Length < 12)
        {
            throw new FormatException("DNS message shorter than header");
        }

        var flags = (msg[2] << 8) | msg[3];
        var rcode = flags & 0x0F;
        var qdCount = ReadU16(msg, 4);
        // Answer, authority and additional records are walked as one run; only OPT records are
        // inspected.
        var rrCount = ReadU16(msg, 6) + ReadU16(msg, 8) + ReadU16(msg, 10);

        var pos = 12;
        for (int i = 0; i < qdCount; i++)
        {
            pos = SkipName(msg, pos);
            pos = Checked(pos + 4, msg); // qtype + qclass
        }

        var extendedRcode = 0;
        var options = new List<EdnsOption>();
        for (int i = 0; i < rrCount; i++)
        {
            pos = SkipName(msg, pos);
            var type = ReadU16(msg, pos);
            pos = Checked(pos + 4, msg); // type + class (class = payload size on OPT)
            var ttlPos = pos;
            pos = Checked(pos + 4, msg);

            if (type == OptType)
            {
                // Only the first TTL byte holds the extended rcode; e.g. byte 1 with header rcode
                // 0 gives 16, BADVERS.
                extendedRcode = msg[ttlPos]; // upper 8 bits of the 12-bit rcode
            }

            var rdLen = ReadU16(msg, pos);
            pos = Checked(pos + 2, msg);
            // RDATA length is bounds-checked before any option is read, so option parsing cannot
            // read past the message.
            var end = Checked(pos + rdLen, msg);

            if (type == OptType)
            {
                var o = pos;
                while (o < end)
                {
                    if (o + 4 > end) throw new FormatException("EDNS option header overruns RDATA");
                    var code = ReadU16(msg, o);
                    var len = ReadU16(msg, o + 2);
                    o += 4;
                    if (o + len > end) throw new FormatException("EDNS option data overruns RDATA");
                    options.Add(new EdnsOption(code, msg.Slice(o, len).ToArray()));
                    o += len;
                }
            }

            // Non-OPT RDATA is skipped by length without being decoded.
            pos = end;
        }

        // Twelve-bit rcode: extended bits sit above the four header bits. With several OPT
        // records, the last one's rcode wins while options from all accumulate.
        return new DnsResponseInfo(extendedRcode << 4 | rcode, options);
    }

    public static string RcodeText(int rcode) => rcode switch
    {
        0 => "NOERROR",
        1 => "FORMERR",
        2 => "SERVFAIL",
        3 => "NXDOMAIN",
        4 => "NOTIMP",
        5 => "REFUSED",
        6 => "YXDOMAIN",
        7 => "YXRRSET",
        8 => "NXRRSET",
        9 => "NOTAUTH",
        10 => "NOTZONE",
        16 => "BADVERS", // EDNS version not supported
        _ => $"RCODE{rcode}",
    };

    private static int ReadU16(ReadOnlySpan<byte> msg, int pos)
    {
        if (pos + 2 > msg.Length) throw new FormatException("DNS message truncated");
        return (msg[pos] << 8) | msg[pos + 1];
    }

    /// <summary>Bounds gate shared by the callers whose per-step advance is their
    /// own bounds precondition rather than a ReadU16 that throws.</summary>
    private static int Checked(int pos, ReadOnlySpan<byte> msg)
    {
        // Landing exactly at the end is allowed; only going past it throws.
        if (pos > msg.Length) throw new FormatException("DNS message truncated");
        return pos;
    }

    /// <summary>Steps past a name without decompressing — we only need the length.</summary>
    private static int SkipName(ReadOnlySpan<byte> msg, int pos)
    {
        while (true)
        {
            if (pos >= msg.Length) throw new FormatException("name runs past end of message");
            var len = msg[pos];
            if (len == 0) return pos + 1;
            // A compression pointer always ends the name, so its target is never followed and
            // pointer loops cannot occur.
            if ((len & 0xC0) == 0xC0) return Checked(pos + 2, msg); // pointer: two bytes TOTAL, one advance
            pos = Checked(pos + 1 + len, msg);                       // label: length byte + data
        }
    }
}
