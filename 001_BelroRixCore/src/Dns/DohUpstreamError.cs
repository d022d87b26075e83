using System.Text.RegularExpressions;

namespace BelroRix.Core.Dns;

/// <summary>
/// Names the few dnscrypt-proxy lines that are actionable DoH-endpoint
/// misconfigurations — a cert whose SAN doesn't cover the resolver host, etc.
/// </summary>
public static class DohUpstreamError
{
    // Go's TLS verifier: `x509: certificate is valid for <sans>, not <host>`.
    private static readonly Regex CertMismatch = new(
        @"certificate is valid for (?<valid>.+), not (?<host>\S+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// True when the line is the cert-hostname-mismatch failure. A wrong-host
    /// cert means the endpoint needs fixing — the UI says so rather than
    /// reporting a blanket "can't reach".
    /// </summary>
    public static bool TryParseTlsCertMismatch(string? line, out string message)
    {
        message = "";
        // On every false return the message is left empty rather than null.
        if (string.IsNullOrEmpty(line)) return false;
        var m = CertMismatch.Match(line);
        if (!m.Success) return false;

        var valid = m.Groups["valid"].Value.Trim();
        // Trailing dots and quotes are stripped so a quoted or fully-qualified host reads cleanly
        // in the message.
        var host = m.Groups["host"].Value.Trim().TrimEnd('.', '"', '\'');
        message = $"DoH server misconfigured: its TLS certificate is valid for '{valid}', " +
                  $"not the DoH host '{host}'. Fix the server certificate (its SAN must cover '{host}').";
        return true;
    }
}
