/*
 * Tests for the native messaging host. Requests are framed with a 4-byte little-endian length
 * followed by UTF-8 JSON; Serve looks each one up through an EdeLookupClient and writes framed
 * replies in order. Lookups go to a loopback responder whose Answer picks the rcode and EDE from
 * the query name. The tests also run the entry point in --query mode and cover framing errors that
 * end the loop.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using BelroRix.Core.Dns;
using BelroRix.NativeHost;

namespace BelroRix.Tests;

public class NativeHostTests
{
    // Names under "blocked." get SERVFAIL with EDE 15, "nope." NXDOMAIN, the rest NOERROR.
    private static byte[] Answer(byte[] query)
    {
        // Everything after the header is decoded, including the OPT bytes; only substring matches
        // on the labels matter.
        var name = Encoding.ASCII.GetString(query, 12, query.Length - 12);
        // The extra text ends in a NUL byte, which the reply must drop, because "malware" is
        // expected below.
        if (name.Contains("blocked")) return DnsReply.For(query, 2, (15, DnsReply.Ede(15, "malware\0")));
        return DnsReply.For(query, name.Contains("nope") ? 3 : 0);
    }

    private static byte[] Frame(string json)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        return frame;
    }

    private static List<string> ReadFrames(byte[] output)
    {
        var replies = new List<string>();
        // The loop walks length-prefixed frames until the output is used up, and assumes every
        // frame is complete.
        for (int pos = 0; pos < output.Length;)
        {
            var len = BinaryPrimitives.ReadInt32LittleEndian(output.AsSpan(pos));
            replies.Add(Encoding.UTF8.GetString(output, pos + 4, len));
            pos += 4 + len;
        }
        return replies;
    }

    [Fact]
    public void Serve_answers_each_framed_request_in_order_and_ends_at_end_of_input()
    {
        using var dns = new LoopbackDnsResponder(Answer);
        // The client is pointed at the responder's loopback port with a 2-second timeout.
        var client = new EdeLookupClient(new UdpDnsTransport(), "127.0.0.1", dns.Port, TimeSpan.FromSeconds(2));
        var input = new MemoryStream(Frame("{\"domain\":\"good.example\",\"type\":\"AAAA\"}")
            .Concat(Frame("{\"domain\":\"x.blocked.example\"}")).ToArray());
        var output = new MemoryStream();

        NativeHostServer.Serve(input, output, client);

        var replies = ReadFrames(output.ToArray());
        Assert.Equal(2, replies.Count);
        // A NOERROR answer with no EDE is serialized with "ede": null.
        Assert.Equal("{\"domain\":\"good.example\",\"rcode\":\"NOERROR\",\"ede\":null}", replies[0]);
        using var blocked = JsonDocument.Parse(replies[1]);
        Assert.Equal("SERVFAIL", blocked.RootElement.GetProperty("rcode").GetString());
        var ede = blocked.RootElement.GetProperty("ede");
        Assert.Equal(15, ede.GetProperty("code").GetInt32());
        Assert.Equal("Blocked", ede.GetProperty("label").GetString());
        Assert.Equal("policy", ede.GetProperty("category").GetString());
        Assert.Equal("malware", ede.GetProperty("extra_text").GetString());
    }

    [Fact]
    public void Query_prints_the_verdict_and_a_bare_query_flag_prints_usage_with_exit_2()
    {
        using var dns = new LoopbackDnsResponder(Answer);
        var client = new EdeLookupClient(new UdpDnsTransport(), "127.0.0.1", dns.Port, TimeSpan.FromSeconds(2));
        using var verdict = JsonDocument.Parse(EdeVerdictJson.Serialize(client.Lookup("nope.example"), true));
        Assert.Equal("NXDOMAIN", verdict.RootElement.GetProperty("rcode").GetString());

        var error = new StringWriter();
        // Standard error is swapped so the usage text can be captured, and it is restored in
        // finally so later tests see the real stream.
        var saved = Console.Error;
        Console.SetError(error);
        try
        {
            // This runs the host's real entry point with --query but no domain.
            var exit = typeof(NativeHostServer).Assembly.EntryPoint!.Invoke(null, new object[] { new[] { "--query" } });
            Assert.Equal(2, exit);
        }
        finally { Console.SetError(saved); }
        Assert.Contains("usage: BelroRix.NativeHost [--query <domain>]", error.ToString());
    }

    [Fact]
    public void Framing_errors_stop_the_loop_without_a_reply()
    {
        // The three inputs are a length of 0x7FFFFFFF, a frame cut to 10 bytes (4 length bytes + 6
        // of the payload), and a complete frame that is not JSON.
        var implausible = new byte[] { 0xFF, 0xFF, 0xFF, 0x7F };
        var truncated = Frame("{\"domain\":\"a.example\"}")[..10];
        var notJson = Frame("{domain");
        foreach (var bad in new[] { implausible, truncated, notJson })
        {
            var output = new MemoryStream();
            NativeHostServer.Serve(new MemoryStream(bad), output, new EdeLookupClient(new UdpDnsTransport()));
            // None of the three produces any output.
            Assert.Equal(0, output.Length);
        }
        Assert.Throws<EndOfStreamException>(() => NativeMessagingChannel.ReadMessage(new MemoryStream(implausible)));
        Assert.Throws<EndOfStreamException>(() => NativeMessagingChannel.ReadMessage(new MemoryStream(truncated)));
        // Two bytes cannot hold a length prefix; this is treated as end of input and returns null,
        // not an exception.
        Assert.Null(NativeMessagingChannel.ReadMessage(new MemoryStream(new byte[] { 1, 0 })));
    }
}
