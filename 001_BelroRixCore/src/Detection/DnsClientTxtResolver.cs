/*
 * Looks up TXT records using only the DNS servers the caller supplies, not the system resolver.
 * Entries that are not IP addresses are dropped, each remaining address gets port 53, and
 * DnsClient runs the query with the fixed settings from CreateOptions.
 */
using System.Net;
using System.Runtime.Versioning;
using DnsClient;

namespace BelroRix.Core.Detection;

[SupportedOSPlatform("windows")]
public sealed class DnsClientTxtResolver : ITxtResolver
{
    public async Task<IReadOnlyList<string>> QueryTxtAsync(string domain, IReadOnlyList<string> dnsServers, CancellationToken ct = default)
    {
        // Hostnames and malformed entries are skipped quietly instead of failing the call.
        var endpoints = dnsServers
            .Where(s => IPAddress.TryParse(s, out _))
            .Select(s => new IPEndPoint(IPAddress.Parse(s), 53))
            .ToArray();
        if (endpoints.Length == 0)
            return Array.Empty<string>();

        var lookup = new LookupClient(CreateOptions(endpoints));
        var result = await lookup.QueryAsync(domain, QueryType.TXT, cancellationToken: ct);
        // A TXT record can carry several strings, so all of them are flattened into one list.
        return result.Answers.TxtRecords().SelectMany(r => r.Text).ToList();
    }

    public static LookupClientOptions CreateOptions(IReadOnlyCollection<IPEndPoint> endpoints)
    {
        // The cache is off so each lookup asks the servers again.
        var options = new LookupClientOptions(endpoints.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(3),
            Retries = 2,
            UseCache = false,
            UseRandomNameServer = false,
        };
        return options;
    }
}
