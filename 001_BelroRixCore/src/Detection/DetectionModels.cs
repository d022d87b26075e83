/*
 * Positional records holding network interface details, per-interface location results and a
 * protection decision.
 */
namespace BelroRix.Core.Detection;

/// <summary>
/// Id defaults to an empty string when omitted.
/// </summary>
public record NicInfo(
    string Name,
    string Description,
    NicKind Kind,
    bool HasGateway,
    IReadOnlyList<string> DnsServers,
    string Id = ""
);

/// <summary>Per-interface location analysis result.</summary>
public record InterfaceLocationInfo(
    string Interface,
    LocationStatus Status,
    IReadOnlyList<string> DnsServers,
    bool HasInternalDns,
    bool ShouldSkip
);

/// <summary>
/// As a readonly record struct it compares by value.
/// </summary>
public readonly record struct ProtectionDecision(bool ShouldProtect, IReadOnlyList<string> Interfaces);
