/*
 * Tests for the DNS layer. They cover the wire codec (query layout, EDNS options, extended rcode,
 * truncation) and the EDE lookup client's error mapping. They also cover the verdict JSON's two
 * shapes and the dnscrypt config builder and reader. Replies come from DnsReply, and the lookup
 * client runs over an in-memory transport, so no network is used.
 */
using System.Net;
using System.Text.Json;
using BelroRix.Core.Dns;

namespace BelroRix.Tests;

public class DnsRulesTests
{
    /// <summary>
    /// The transport ignores server, port and timeout, answers through the given function and
    /// counts calls.
    /// </summary>
    private sealed class FuncTransport(Func<byte[], byte[]> exchange) : IDnsTransport
    {
        public int Calls;
        public byte[] Exchange(byte[] query, string server, int port, TimeSpan timeout) { Calls++; return exchange(query); }
    }

    [Fact]
    public void Codec_reads_ede_options_extended_rcode_and_rejects_truncation()
    {
        // Bytes 0-1 hold the query ID 0x1234 in big-endian order; flags 0x01 0x00 set only
        // recursion desired.
        var query = DnsWireCodec.BuildQuery(0x1234, "example.com", 1);
        Assert.Equal(new byte[] { 0x12, 0x34, 0x01, 0x00 }, query[..4]);
        // Counted from the end, the OPT record's last four bytes are the two flag bytes and the
        // two-byte RDLENGTH, so ^4 is the high flag byte.
        Assert.Equal(0x80, query[^4]); // DO bit

        // A SERVFAIL reply carrying an EDE option (code 15) followed by option 10; the options
        // must come back in wire order.
        var reply = DnsReply.For(query, 2, (15, DnsReply.Ede(6, "sig")), (10, new byte[] { 1 }));
        var info = DnsWireCodec.ParseResponse(reply);
        Assert.Equal(2, info.Rcode);
        Assert.Equal(new[] { 15, 10 }, info.Options.Select(o => o.Code));
        Assert.Equal(DnsReply.Ede(6, "sig"), info.Options[0].Data);

        // Rcode 16 does not fit the header's 4 bits: the header carries 0 and the OPT extended
        // rcode carries 16 >> 4 = 1, and the parser must recombine them.
        var badvers = DnsWireCodec.ParseResponse(DnsReply.For(query, 16));
        Assert.Equal("BADVERS", DnsWireCodec.RcodeText(badvers.Rcode));

        // Cutting the reply to 8 bytes (shorter than a header) or dropping its last 3 bytes must
        // both be rejected.
        Assert.Throws<FormatException>(() => DnsWireCodec.ParseResponse(reply[..8]));
        Assert.Throws<FormatException>(() => DnsWireCodec.ParseResponse(reply[..^3]));
        // RDATA is 9 bytes for the EDE option (4 header + 5 data) and 5 for option 10, so ^11 is
        // the low byte of the EDE length; 0x40 = 64 exceeds the 14 bytes present.
        var overrun = (byte[])reply.Clone();
        overrun[^11] = 0x40; // the first option's length now runs past RDATA
        Assert.Throws<FormatException>(() => DnsWireCodec.ParseResponse(overrun));
    }

    [Fact]
    public void Lookup_reports_invalid_domain_id_mismatch_malformed_reply_and_timeout_as_errors()
    {
        var echo = new FuncTransport(q => DnsReply.For(q, 0));
        // Malformed names are rejected before any query is sent, which the zero call count
        // confirms.
        Assert.Equal("invalid_domain", new EdeLookupClient(echo).Lookup("a..b").Error);
        Assert.Equal("invalid_domain", new EdeLookupClient(echo).Lookup("bad name.example").Error);
        Assert.Equal(0, echo.Calls);

        // Flipping the first ID byte makes the reply belong to a different query.
        var wrongId = new FuncTransport(q => { var r = DnsReply.For(q, 0); r[0] ^= 0xFF; return r; });
        var mismatch = new EdeLookupClient(wrongId).Lookup("example.com");
        Assert.Equal(("network", "response ID mismatch"), (mismatch.Error, mismatch.Detail));

        // Keeping 14 bytes leaves a header and a partial question.
        var cut = new FuncTransport(q => DnsReply.For(q, 0)[..14]);
        Assert.StartsWith("malformed response", new EdeLookupClient(cut).Lookup("example.com").Detail);

        var slow = new FuncTransport(_ => throw new TimeoutException());
        Assert.Equal("timeout", new EdeLookupClient(slow).Lookup("example.com").Error);

        // An unknown EDE code gets a generic label and the "other" category, and the non-ASCII
        // domain is reported as given.
        var idn = new FuncTransport(q => DnsReply.For(q, 0, (15, DnsReply.Ede(99))));
        var verdict = new EdeLookupClient(idn).Lookup("bücher.example", "txt");
        Assert.Equal(("bücher.example", "EDE 99", "other"), (verdict.Domain, verdict.Ede!.Label, verdict.Ede.Category));
        // The EDE carried no text, so ExtraText is null rather than empty.
        Assert.Null(verdict.Ede.ExtraText);
    }

    [Fact]
    public void Verdict_json_has_an_error_shape_and_an_answer_shape()
    {
        // The error shape holds only error, domain and detail; the rcode is left out even though
        // it is set.
        var error = EdeVerdictJson.Serialize(new EdeVerdict { Domain = "a.example", Rcode = "NOERROR", Error = "network", Detail = "refused" });
        Assert.Equal("{\"error\":\"network\",\"domain\":\"a.example\",\"detail\":\"refused\"}", error);

        // The answer shape writes non-ASCII characters unescaped and writes a null extra_text
        // explicitly.
        var answer = EdeVerdictJson.Serialize(new EdeVerdict
        {
            Domain = "ž.example",
            Rcode = "SERVFAIL",
            Ede = new EdeInfo(6, "DNSSEC Bogus", "bad", "dnssec", null!),
        });
        Assert.Equal("{\"domain\":\"ž.example\",\"rcode\":\"SERVFAIL\",\"ede\":{\"code\":6,\"label\":\"DNSSEC Bogus\"," +
                     "\"friendly\":\"bad\",\"category\":\"dnssec\",\"extra_text\":null}}", answer);
    }

    [Fact]
    public void Config_builder_pins_each_address_and_the_reader_finds_its_endpoint()
    {
        // Each pinned address gets its own server name: the two IPv4 addresses become x-v4 and
        // x-v4-1, and the IPv6 address becomes x-v6.
        var toml = DnscryptConfigBuilder.Build("https://doh.example:8443/dns-query", "x",
            new[] { IPAddress.Parse("2001:db8::1"), IPAddress.Parse("192.0.2.1"), IPAddress.Parse("192.0.2.2") });
        Assert.Contains("server_names = ['x-v4', 'x-v4-1', 'x-v6']", toml);
        Assert.Contains("listen_addresses = ['127.0.0.1:53', '[::1]:53']", toml);
        // The reader also accepts CRLF line endings.
        Assert.True(DnscryptConfigReader.TryReadDohEndpoint(toml.Replace("\n", "\r\n"), out var endpoint));
        Assert.Equal("https://doh.example:8443/dns-query", endpoint!.ToString());

        // With no addresses, the one server takes the bare name.
        Assert.Contains("server_names = ['x']", DnscryptConfigBuilder.Build("https://doh.example/q", "x"));
        // When IPv6 addresses are the only ones, they are kept even with allowIpv6 false.
        Assert.Equal(new[] { IPAddress.Parse("2001:db8::1") },
            DnscryptConfigBuilder.EffectiveAddresses(new[] { IPAddress.Parse("2001:db8::1") }, allowIpv6: false));
        // Only https DoH URLs are accepted, both by the builder and by the reader below.
        Assert.Throws<ArgumentException>(() => DnscryptConfigBuilder.Build("http://doh.example/q"));
        Assert.False(DnscryptConfigReader.TryReadDohEndpoint("# DoH endpoint: http://plain.example/\n", out _));
    }
}
