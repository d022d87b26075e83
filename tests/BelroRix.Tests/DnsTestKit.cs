/*
 * Helpers for DNS tests. DnsReply turns a query built by the codec into a reply: it keeps the ID
 * and question, splits the rcode between the header and the OPT record, and appends EDNS options
 * such as EDE. LoopbackDnsResponder serves a handler over UDP on loopback from a background thread
 * until it is disposed.
 */
using System.Net;
using System.Net.Sockets;

namespace BelroRix.Tests;

/// <summary>Builds DNS replies to the host's own queries (the query ends in its 11-byte OPT).</summary>
static class DnsReply
{
    public static byte[] For(byte[] query, int rcode, params (int Code, byte[] Data)[] options)
    {
        // The reply reuses the query's two ID bytes.
        var r = new List<byte>(query[..2]);
        // The flags set QR and RD, RA plus the low four rcode bits, then the counts QD=1, AN=0,
        // NS=0, AR=1 for the OPT record.
        r.AddRange(new byte[] { 0x81, (byte)(0x80 | (rcode & 0x0F)), 0, 1, 0, 0, 0, 0, 0, 1 });
        // Skipping the 12-byte header and the trailing 11-byte OPT leaves just the question
        // section.
        r.AddRange(query[12..^11]);
        var rdata = options.SelectMany(o => new[] { (byte)(o.Code >> 8), (byte)o.Code, (byte)(o.Data.Length >> 8), (byte)o.Data.Length }.Concat(o.Data)).ToArray();
        // The OPT record: root name, type 41, UDP payload size 0x04D0, the extended rcode bits
        // (rcode >> 4), version 0, all flags clear, then RDLENGTH.
        r.AddRange(new byte[] { 0, 0, 41, 0x04, 0xD0, (byte)(rcode >> 4), 0, 0, 0, (byte)(rdata.Length >> 8), (byte)rdata.Length });
        r.AddRange(rdata);
        return r.ToArray();
    }

    /// <summary>
    /// EDE option data is a two-byte info code followed by the UTF-8 extra text.
    /// </summary>
    public static byte[] Ede(int code, string text = "") =>
        new[] { (byte)(code >> 8), (byte)code }.Concat(System.Text.Encoding.UTF8.GetBytes(text)).ToArray();
}

/// <summary>A UDP DNS server on a free loopback port that answers each query with the handler's reply.</summary>
sealed class LoopbackDnsResponder : IDisposable
{
    /// <summary>
    /// Binding to port 0 lets the OS pick a free port, which Port reads back.
    /// </summary>
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));

    public LoopbackDnsResponder(Func<byte[], byte[]> handler)
    {
        // A background thread does not keep the test process alive, and it ends when Dispose
        // closes the socket and Receive throws.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    IPEndPoint? from = null;
                    var query = _udp.Receive(ref from);
                    if (query.Length == 0) return; // the socket was closed
                    var reply = handler(query);
                    _udp.Send(reply, reply.Length, from);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public void Dispose() => _udp.Dispose();
}
