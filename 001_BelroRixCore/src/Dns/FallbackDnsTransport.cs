namespace BelroRix.Core.Dns;

using System;

/// <summary>
/// Tries the primary transport first; if it fails (connection refused,
/// timeout, anything), falls back to the secondary transport so the same
/// EDE lookup still produces a verdict. No behavior change when the primary works.
/// </summary>
public sealed class FallbackDnsTransport : IDnsTransport
{
    public FallbackDnsTransport(IDnsTransport primary, IDnsTransport fallback)
    {
        _primary = primary;
        _fallback = fallback;
    }

    public byte[] Exchange(byte[] query, string server, int port, TimeSpan timeout)
    {
        // Any exception from the primary, including a timeout, triggers one fallback attempt with
        // the same arguments. Errors from the fallback reach the caller. The worst case waits
        // through two timeouts.
        try
        {
            return _primary.Exchange(query, server, port, timeout);
        }
        catch
        {
            return _fallback.Exchange(query, server, port, timeout);
        }
    }

    private readonly IDnsTransport _primary;
    private readonly IDnsTransport _fallback;
}
