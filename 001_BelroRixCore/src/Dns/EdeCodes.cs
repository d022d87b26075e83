/*
 * Maps a numeric Extended DNS Error code to a short label, a one-sentence friendly explanation and
 * a category string, which is one of "dnssec", "resolution", "policy", "transport" or "other".
 * Lookups go through a private static dictionary keyed by the codes 0 through 30. Any other
 * integer, including negative values or values above 65535, gets a generated description instead
 * of an exception. Nothing in the class modifies the table after static initialization, so callers
 * only ever read it.
 */
namespace BelroRix.Core.Dns;

using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

/// <summary>
/// Extended DNS Error codes (RFC 8914) → human-readable names and short
/// descriptions. Codes the IANA registry doesn't cover → generic
/// "other".
/// </summary>
public static class EdeCodes
{
    /// <summary>
    /// Holds the three strings returned for a code: Label is a short name, Friendly is a sentence
    /// suitable for display, and Category is a coarse grouping tag. Being a record, two
    /// descriptions with equal strings compare equal.
    /// </summary>
    public sealed record EdeDescription(string Label, string Friendly, string Category);

    /// <param name="code">Raw EDE code (0-65535).</param>
    /// <returns>Friendly label + short description (always non-null —
    /// codes without a registry entry come back as "EDE {code}").</returns>
    public static EdeDescription Describe(int code)
    {
        // A code in the table returns the shared table instance, while any other code builds a
        // fresh description on each call. For example, 49152 yields label "EDE 49152" with
        // category "other". Code 0 is a real table entry labelled "Other", so it is distinct from
        // this fallback even though both carry the "other" category.
        return Codes.TryGetValue(code, out var d) ? d : new EdeDescription($"EDE {code}", "An extended DNS error the host doesn't recognise yet.", "other");
    }

    /// <summary>
    /// Entries use indexer-style initializers, which assign through the dictionary's setter. A
    /// repeated key would therefore silently overwrite the earlier entry instead of throwing at
    /// startup. Adding a newly registered code means adding one line here with its category.
    /// </summary>
    private static readonly Dictionary<int, EdeDescription> Codes = new()
    {
        // RFC 8914, "Extended DNS Errors" registry.
        [ 0] = new("Other",                         "The resolver hit an error it has no specific code for.",                       "other"),
        [ 1] = new("Unsupported DNSKEY Algorithm",  "A DNSSEC key uses an algorithm the resolver can't verify.",                     "dnssec"),
        [ 2] = new("Unsupported DS Digest Type",    "A DS record uses a digest the resolver can't verify.",                          "dnssec"),
        [ 3] = new("Stale Answer",                  "Served from cache because the upstream was unreachable (RFC 8767).",            "resolution"),
        [ 4] = new("Forged Answer",                 "A filtering policy returned a substitute answer.",                              "policy"),
        [ 5] = new("DNSSEC Indeterminate",          "DNSSEC state could not be determined.",                                          "dnssec"),
        [ 6] = new("DNSSEC Bogus",                  "DNSSEC signatures failed to validate — the answer may be tampered with.",       "dnssec"),
        [ 7] = new("Signature Expired",             "A DNSSEC signature is past its expiry.",                                        "dnssec"),
        [ 8] = new("Signature Not Yet Valid",       "A DNSSEC signature's validity hasn't started yet.",                             "dnssec"),
        [ 9] = new("DNSKEY Missing",                "No matching DNSKEY was found to validate the chain of trust.",                  "dnssec"),
        [10] = new("RRSIGs Missing",                "Expected DNSSEC signatures are absent.",                                        "dnssec"),
        [11] = new("No Zone Key Bit Set",           "A DNSKEY lacks the zone-key flag.",                                             "dnssec"),
        [12] = new("NSEC Missing",                  "Expected NSEC/NSEC3 proof of non-existence is absent.",                         "dnssec"),
        [13] = new("Cached Error",                  "A previously cached failure is being returned.",                                "resolution"),
        [14] = new("Not Ready",                     "The resolver isn't ready to answer yet.",                                       "transport"),
        [15] = new("Blocked",                       "Blocked by the resolver's policy (e.g. malware/phishing filter).",              "policy"),
        [16] = new("Censored",                      "Withheld due to an external requirement, such as a legal order.",               "policy"),
        [17] = new("Filtered",                      "Filtered at the request of the client's own policy.",                          "policy"),
        [18] = new("Prohibited",                    "The resolver refuses to answer this query (e.g. ACL).",                         "policy"),
        [19] = new("Stale NXDOMAIN Answer",         "A cached 'does not exist' served while upstream was down.",                     "resolution"),
        [20] = new("Not Authoritative",             "The resolver isn't authoritative and wasn't asked to recurse.",                  "resolution"),
        [21] = new("Not Supported",                 "The query type or operation isn't supported.",                                  "transport"),
        [22] = new("No Reachable Authority",        "No authoritative server for the zone could be reached.",                         "resolution"),
        [23] = new("Network Error",                 "A network error occurred talking to an upstream server.",                      "transport"),
        [24] = new("Invalid Data",                  "An upstream returned malformed data.",                                          "resolution"),
        [25] = new("Signature Expired before Valid","Signature validity window is inconsistent.",                                    "dnssec"),
        [26] = new("Too Early",                     "0-RTT request rejected (RFC 9250).",                                            "transport"),
        [27] = new("Unsupported NSEC3 Iterations",  "NSEC3 iteration count exceeds what the resolver allows.",                       "dnssec"),
        [28] = new("Unable to conform to policy",   "The resolver could not satisfy a requested policy.",                            "policy"),
        [29] = new("Synthesized",                   "The answer was synthesized (e.g. from an aliasing rule).",                       "resolution"),
        [30] = new("Invalid Query Type",            "The query type is considered invalid here.",                                    "transport"),
    };
}
