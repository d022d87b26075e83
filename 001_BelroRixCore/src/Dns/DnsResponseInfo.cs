using System.Collections.Generic;

namespace BelroRix.Core.Dns;

/// <summary>One EDNS0 option (key/value) from the OPT pseudo-RR's RDATA.</summary>
public sealed record EdnsOption(int Code, byte[] Data);

/// <summary>Response code and EDNS0 options of a DNS response.</summary>
public sealed record DnsResponseInfo(int Rcode, IReadOnlyList<EdnsOption> Options);
