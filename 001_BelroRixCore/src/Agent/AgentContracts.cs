using BelroRix.Core.Backend;

namespace BelroRix.Core.Agent;

/// <summary>What the agent is doing right now; the tray shows the name.</summary>
public enum AgentState
{
    Unregistered,
    Registered,
    AwaitingAssignment,
    Active,
    Inactive,
    InternalNetwork,
    Offline,
}

/// <summary>The stored device record: who the backend knows us as and what it assigned.</summary>
public sealed record DeviceIdentity(
    string Ident,
    string Device,
    string RegistrationServerUrl,
    string? DohUrl,
    string? Aux,
    string? GatewayIpv4 = null,
    string? GatewayIpv6 = null);

public interface IDeviceIdentityStore
{
    /// <summary>Null while this device is not registered.</summary>
    DeviceIdentity? Load();
    void Save(DeviceIdentity identity);
    void Clear();
}

/// <summary>The user's protection toggle and the last app-settings policy the backend sent.</summary>
public interface IProtectionStateStore
{
    bool IsProtectionEnabled { get; }
    AppTogglePolicy Policy { get; }
    void SetProtectionEnabled(bool enabled);
    void SetPolicy(AppTogglePolicy policy);
}

/// <summary>The registration token the installer leaves for the first start.</summary>
public interface IPendingRegistrationStore
{
    string? Read();
    void Clear();
}

public interface ISystemInfoProvider
{
    string Hostname { get; }
    string MacAddress { get; }
    string OsVersion { get; }
    string AgentVersion { get; }
}

/// <summary>The adapters to point at the proxy, and whether any was left alone as internal.</summary>
public sealed record InterfaceEvaluation(IReadOnlyList<string> ToProtect, bool AnyInternalNetwork);

/// <summary>The platform side of protection: adapters, captive portal, the proxy and DNS.</summary>
public interface IProtectionApplier
{
    IReadOnlyCollection<string> ManagedInterfaces { get; }
    string? LastReadinessError { get; }
    bool HasGlobalIpv6();
    Task<InterfaceEvaluation> EvaluateInterfacesToProtectAsync(CancellationToken ct = default);
    Task<bool> IsCaptivePortalAsync(CancellationToken ct = default);
    Task<bool> EnsureProxyReadyAsync(string dohUrl, IReadOnlyList<string> pinnedAddresses, CancellationToken ct = default);
    Task<bool> IsUpstreamReachableAsync(int port, CancellationToken ct = default);
    Task ProtectAsync(IReadOnlyList<string> interfaces, CancellationToken ct = default);
    Task RestoreAllAsync(CancellationToken ct = default);
}
