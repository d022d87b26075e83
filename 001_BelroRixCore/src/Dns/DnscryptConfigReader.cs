using System;

namespace BelroRix.Core.Dns;

/// <summary>
/// Reads back the DoH endpoint the config builder recorded in dnscrypt-proxy.toml,
/// purely to tell whether the file is (still) one this application wrote.
/// Lives apart from DnscryptConfigBuilder.
/// </summary>
public static class DnscryptConfigReader
{
    private const string Marker = "# DoH endpoint:";

    /// <summary>Recovers the endpoint recorded by the matching
    /// <see cref="DnscryptConfigBuilder.Build"/> call, or false if none can
    /// be found (a hand-written or pre-marker file).</summary>
    public static bool TryReadDohEndpoint(string toml, out Uri? endpoint)
    {
        endpoint = null;
        if (string.IsNullOrEmpty(toml)) return false;
        // Splitting on '\n' leaves a trailing '\r' on CRLF files; the Trim below removes it.
        foreach (var raw in toml.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith(Marker, StringComparison.Ordinal)) continue;
            // The first marker holding an absolute https URL wins. Malformed or non-https markers
            // are skipped, not treated as failure.
            if (Uri.TryCreate(line[Marker.Length..].Trim(), UriKind.Absolute, out var u) &&
                u.Scheme == Uri.UriSchemeHttps)
            {
                endpoint = u;
                return true;
            }
        }
        return false;
    }
}
