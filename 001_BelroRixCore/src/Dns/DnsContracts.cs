namespace BelroRix.Core.Dns;

public enum AddressFamily
{
    Ipv4,
    Ipv6,
}

/// <summary>Reads and sets an adapter's DNS servers.</summary>
public interface INetworkManager
{
    Task<AdapterDnsSettings> GetDnsAsync(string iface, CancellationToken ct = default);
    Task SetDnsAsync(string iface, IReadOnlyList<string> servers, CancellationToken ct = default);
    Task SetDnsAsync(string iface, AddressFamily family, IReadOnlyList<string> servers, CancellationToken ct = default);
    Task ResetToDhcpAsync(string iface, CancellationToken ct = default);
    Task ResetToDhcpAsync(string iface, AddressFamily family, CancellationToken ct = default);
}

/// <summary>An adapter's DNS settings from before it was pointed at the proxy.</summary>
public interface IDnsSnapshotStore
{
    void Save(string iface, AdapterDnsSettings settings);
    AdapterDnsSettings? Load(string iface);
    void Remove(string iface);
    int PurgeStale(ISet<string> keepInterfaces);
}

public interface IDnscryptProcess
{
    event EventHandler? UnexpectedExit;
    bool IsRunning { get; }
    bool IsUpstreamReady { get; }
    string? LastUpstreamError { get; }
    IReadOnlyList<string> CurrentUpstreamIps { get; }
    Task StartAsync(string dohUrl, IReadOnlyList<string> pinnedAddresses, CancellationToken ct = default);
    Task ReloadAsync(string dohUrl, IReadOnlyList<string> pinnedAddresses, CancellationToken ct = default);
    Task StopAsync();
}

/// <summary>Sends one DNS query message and returns the reply message.</summary>
public interface IDnsTransport
{
    byte[] Exchange(byte[] query, string server, int port, TimeSpan timeout);
}

public interface ICommandRunner
{
    Task<CommandResult> RunAsync(string exe, string args, CancellationToken ct = default);
}

public interface IKeyValueStore
{
    string? Get(string key);
    void Set(string key, string value);
    void Delete(string key);
    IEnumerable<string> Keys();
}
