using System.Net.Security;
using System.Net.Sockets;

namespace BelroRix.Core.Detection;

/// <summary>
/// A TLS handshake to host:port that must validate a certificate for that host, bounded in time:
/// the captive-portal detector's primary gate.
/// </summary>
public sealed class TlsProbe(TimeSpan? timeout = null) : ITlsProbe
{
    private readonly TimeSpan _timeout = timeout ?? TimeSpan.FromSeconds(5);

    public async Task<bool> HandshakeOkAsync(string host, int port, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_timeout);
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token);
            await using var tls = new SslStream(tcp.GetStream());
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cts.Token);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or IOException
                                       or System.Security.Authentication.AuthenticationException)
        {
            return false;
        }
    }
}
