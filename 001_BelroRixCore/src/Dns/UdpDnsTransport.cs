/*
 * Sends one DNS query datagram and returns the first reply, blocking for up to the timeout. A
 * timeout surfaces as TimeoutException.
 */
using System.Net;
using System.Net.Sockets;

namespace BelroRix.Core.Dns;

public sealed class UdpDnsTransport : IDnsTransport
{
    public byte[] Exchange(byte[] query, string server, int port, TimeSpan timeout)
    {
        using var udp = new UdpClient();
        udp.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
        // Connecting the UDP socket makes it ignore datagrams from any other address.
        udp.Connect(server, port);
        udp.Send(query, query.Length);
        IPEndPoint? remote = null;
        try
        {
            return udp.Receive(ref remote);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
        {
            throw new TimeoutException("DNS query timed out", ex);
        }
    }
}
