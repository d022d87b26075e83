namespace BelroRix.Core.Detection;

public enum NicKind
{
    Ethernet,
    Wifi,
    Loopback,
    Tunnel,
    Other,
}

/// <summary>Where an adapter sits: on an internal (company) network or outside it.</summary>
public enum LocationStatus
{
    External,
    Internal,
}

/// <summary>Status code and the URL the request ended at after redirects.</summary>
public sealed record HttpProbeResult(int StatusCode, string FinalUrl);

public interface IHttpProbe
{
    Task<HttpProbeResult> ProbeAsync(string url, CancellationToken ct = default);
}

/// <summary>True when a TLS handshake to host:port validates a certificate for that host.</summary>
public interface ITlsProbe
{
    Task<bool> HandshakeOkAsync(string host, int port, CancellationToken ct = default);
}

public interface ITxtResolver
{
    Task<IReadOnlyList<string>> QueryTxtAsync(string domain, IReadOnlyList<string> dnsServers, CancellationToken ct = default);
}

public interface INetworkInterfaceProvider
{
    /// <summary>The adapters that are up.</summary>
    IReadOnlyList<NicInfo> GetInterfaces();

    /// <summary>Whether an up adapter holds a global-scope IPv6 address.</summary>
    bool HasGlobalIpv6();
}
