namespace BelroRix.Core.Dns;

/// <summary>RFC 8914 扩展 DNS 错误（EDE）信息。</summary>
public sealed record EdeInfo(int Code, string Label, string Friendly, string Category, string ExtraText);

/// <summary>
/// DNS 错误归因结论（响应码 + 首个 EDE）。
/// </summary>
public sealed record EdeVerdict
{
    /// <summary>
    /// Required, so every initializer must set the domain; a verdict without one won't compile.
    /// </summary>
    public required string Domain { get; init; }
    /// <summary>RCODE 字符串，如 "SERVFAIL" / "NXDOMAIN" / "REFUSED"。</summary>
    public string? Rcode { get; init; }
    /// <summary>首个 EDE（无则为 null）。RFC 8914 §4：可有多个，仅取首个。</summary>
    public EdeInfo? Ede { get; init; }
    /// <summary>
    /// Stays null unless set; record equality compares it too.
    /// </summary>
    public string? Error { get; init; }
    public string? Detail { get; init; }
}
